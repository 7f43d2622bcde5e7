/*
 * Describes one service bound to a template, naming its implementing type and carrying loosely
 * typed options.
 */
using System;
using System.Collections.Generic;

namespace JALRINIX.Station.Jobs.Models
{
    public class ServiceModel
    {
        public Guid Id { get; set; }

        public Guid TemplateId { get; set; }

        public string Name { get; set; }

        public string TypeFullName { get; set; }

        public Dictionary<string, object> Options { get; set; }
    }
}
