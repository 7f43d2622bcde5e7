/*
 * Reports whether the SignalrBridge hosted services are connected and recently active, for use as
 * an ASP.NET Core health check. The bridges are picked out of the registered IHostedService
 * instances when the check is constructed. On each call, the result is Healthy only when every
 * bridge is Connected and was active within the last three minutes; otherwise it carries the
 * registration's configured failure status. Both outcomes attach a ServiceInfo per bridge, keyed
 * by its Description.
 */
namespace JALRINIX.BackgroundService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Diagnostics.HealthChecks;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.DependencyInjection;

    public class BridgeHealthCheck : IHealthCheck
    {
        private IEnumerable<SignalrBridge> _bridges;

        public BridgeHealthCheck(IServiceProvider serviceProvider)
        {
            // OfType is deferred, so the type filter runs again on every health check over the
            // resolved services.
            _bridges = serviceProvider.GetServices<IHostedService>().OfType<SignalrBridge>();
        }

        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = new CancellationToken())
        {
            try
            {
                // With no bridges, All returns true and the check reports Healthy with empty data.
                // A bridge last active 2 minutes ago passes the cutoff; one last active 4 minutes
                // ago fails it.
                if (_bridges.All(b => b.State == ServiceState.Connected && b.LastActive > System.DateTimeOffset.Now.AddMinutes(-3)))
                {
                    return Task.FromResult(HealthCheckResult.Healthy(ServiceState.Connected.DisplayValue(), _bridges.ToDictionary(s => s.Description, s => (object)new ServiceInfo { Id = s.Id, Name = s.Description, State = s.State, Status = s.Status, LastFailureMesage = s.LastFailureMessage })));
                }
                else
                {
                    // The failure result has no description or exception, only the per-bridge
                    // data.
                    return Task.FromResult(new HealthCheckResult(context.Registration.FailureStatus, null, null, _bridges.ToDictionary(s => s.Description, s => (object)new ServiceInfo { Id = s.Id, Name = s.Description, State = s.State, Status = s.Status, LastFailureMesage = s.LastFailureMessage })));
                }
            }
            catch (Exception e)
            {
                // ToDictionary throws if two bridges share a Description, which lands here as a
                // failure carrying the exception and no data.
                return Task.FromResult(new HealthCheckResult(context.Registration.FailureStatus, null, e));
            }
        }
    }
}
