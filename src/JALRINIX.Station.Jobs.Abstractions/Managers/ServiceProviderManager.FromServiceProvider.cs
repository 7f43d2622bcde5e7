/*
 * Manages ServiceProvider records keyed by Guid; no store is passed to its base.
 */
using System;

namespace JALRINIX.Station.Jobs
{
  public partial class ServiceProviderManager : ManagerBase<ServiceProvider, Guid>
  {
    public ServiceProviderManager(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }
  }
}
