using System;

namespace JALRINIX.Station.Jobs
{
  public class ServiceProviderManager : ManagerBase<ServiceProvider, Guid>
  {
    public ServiceProviderManager(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }
  }
}
