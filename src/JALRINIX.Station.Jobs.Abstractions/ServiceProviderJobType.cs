using System;

namespace JALRINIX.Station.Jobs
{
  /// <summary>
  /// 服务可接受作业
  /// </summary>
  public class ServiceProviderJobType
  {
    /// <summary>
    /// 服务提供者Id
    /// </summary>
    [System.ComponentModel.DataAnnotations.Key]
    public Guid ServiceProviderId { get; set; }

    /// <summary>
    /// 作业类型Id
    /// </summary>
    [System.ComponentModel.DataAnnotations.Key]
    public Guid JobTypeId { get; set; }
  }
}
