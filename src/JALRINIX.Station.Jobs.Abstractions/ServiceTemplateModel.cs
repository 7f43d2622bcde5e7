/*
 * Flattens a Service and its link to one job template into a single view of that service for the
 * template.
 */
using System;
using System.Linq;

namespace JALRINIX.Station.Jobs.Models
{
    public class ServiceTemplateModel
    {
        public ServiceTemplateModel(Service service, Guid templateId)
        {
            // Takes the first link matching the template; null when the service has no link to it.
            var serviceTemplate = service.ServiceJobTemplates.FirstOrDefault(st => st.JobTemplateId == templateId);
            Id = service.Id;
            Name = service.Name;
            Description = service.Description;
            EndPoint = service.EndPoint;
            // A missing link counts as disabled: with service.Disabled false and no match, false
            // || (null ?? true) gives true.
            Disabled = service.Disabled || (serviceTemplate?.Disabled ?? true);
            Powerful = service.Powerful;
            JobTemplateId = templateId;
            // Null when no link matches the template.
            Options = serviceTemplate?.Options;
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string EndPoint { get; set; }

        public bool Disabled { get; set; }

        public int Powerful { get; set; }

        public Guid JobTemplateId { get; set; }

        public string Options { get; set; }
    }
}
