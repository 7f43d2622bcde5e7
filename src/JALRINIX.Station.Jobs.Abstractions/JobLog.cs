using System;

namespace JALRINIX.Station.Jobs
{
  /// <summary>
  /// 作业执行日志
  /// </summary>
  public class JobLog
  {
    /// <summary>
    /// 主键Id
    /// </summary>
    [System.ComponentModel.DataAnnotations.Key]
    public Guid Id { get; set; }

    /// <summary>
    /// 作业Id
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>
    /// 日志
    /// </summary>
    public string Log { get; set; }

    /// <summary>
    /// 创建日期
    /// </summary>
    public DateTimeOffset CreatedDate { get; set; }

    /// <summary>
    /// 作业
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.ForeignKey("JobId")]
    public virtual Job Job { get; set; }
  }
}
