/*
 * Source of the host's service definitions and sink for their events. Every call is asynchronous,
 * and the optional logging callbacks let the caller receive text as the work proceeds.
 * ConfigServicesAsync hands the caller's change action the set of service models.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs.Models;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Where the host finds its services and reports their events.
    /// </summary>
    public interface IBackgroundServiceStore
    {
        bool Configurable { get; }
        Task<(OperationResult result, string serviceName, IEnumerable<ServiceModel> templates)> GetServicesAsync();
        Task ConfigServicesAsync(Action<IEnumerable<ServiceModel>> applyChanges);
        Task<OperationResult> ReportAsync(ServiceEventArgsModel serviceEvent, Action<string> logging = null);
        Task<OperationResult> OnlineAsync(Action<string> logging = null);
    }
}
