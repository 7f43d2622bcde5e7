/*
 * Describes a service announcing itself: its id, name, endpoint, hub flag and offered templates.
 */
using System;

namespace JALRINIX.Station.Jobs.Models
{
    public class ServiceRegisteringModel
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Endpoint { get; set; }

        public bool HubEnabled { get; set; }

        public TemplateModel[] Templates { get; set; }
    }
}
