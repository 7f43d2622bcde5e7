/*
 * Per-service summary listed in ServerInfo.Services, holding a service's identity, template,
 * state, status, messages and next run time.
 */
using System;

namespace JALRINIX.BackgroundService
{
    public class ServiceInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid TemplateId { get; set; }
        public ServiceState State { get; set; }
        public ServiceStatus Status { get; set; }
        public string Message { get; set; }
        public string LastFailureMesage { get; set; }
        public DateTimeOffset? NextProcessing { get; set; }
    }
}
