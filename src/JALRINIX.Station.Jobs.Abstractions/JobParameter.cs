using System;

namespace JALRINIX.Station.Jobs
{
  /// <summary>
  /// 作业参数
  /// </summary>
  public class JobParameter
  {
    /// <summary>
    /// 主健Id
    /// </summary>
    [System.ComponentModel.DataAnnotations.Key]
    public Guid Id { get; set; }

    /// <summary>
    /// 作业Id
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>
    /// 参数Id
    /// </summary>
    public Guid ParameterId { get; set; }

    /// <summary>
    /// 参数的值
    /// </summary>
    public byte[] Value { get; set; }
  }
}
