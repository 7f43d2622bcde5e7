/*
 * Defines service persistence: loading a service with its template links, finding services by
 * template, saving links, toggling disabled and recording online reports. It also stores event
 * logs and reads them back singly or as a query.
 */
using JALRINIX.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs.Stores
{
    public interface IServiceStore : IStore<Service, Guid>
    {
        /// <summary>
        /// Returns the service and its links separately, with an OperationResult reporting the
        /// outcome.
        /// </summary>
        Task<(OperationResult operation, Service service, IEnumerable<ServiceJobTemplate> templates)> GetServiceAndTemplatesByIdAsync(Guid id);

        Task<(OperationResult operation, IEnumerable<Service> services)> GetServicesByTemplateAsync(Guid templateId);
        Task<(OperationResult operation, IEnumerable<Service> services)> GetAvailableServicesByTemplateAsync(Guid templateId);

        Task<OperationResult> SaveJobTemplatesAsync(Guid id, IEnumerable<ServiceJobTemplate> serviceJobTemplates);

        Task<OperationResult> UpdateDisabledAsync(Guid id, bool disabled);

        Task<OperationResult> ReportOnlineAsync(Guid id);

        Task<OperationResult> AddEventsAsync(IEnumerable<ServiceEventLog> eventLogs);

        /// <summary>
        /// Returns a composable query over events for one id, leaving filtering and paging to the
        /// caller.
        /// </summary>
        IQueryable<ServiceEventLog> QueryEvents(Guid id);

        Task<ServiceEventLog> ReadEventAsync(Guid id);

        Task<OperationResult> UpdateEventDataAsync(Guid id, string data);
    }
}
