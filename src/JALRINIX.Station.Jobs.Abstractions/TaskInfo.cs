using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace JALRINIX.Station.Jobs
{
  /// <summary>
  /// 任务信息，此类型来源于程序实现了HD.Jobs.ITask的类型
  /// </summary>
  [Table("TaskInfo", Schema = "Jobs")]
  public class TaskInfo
  {
    /// <summary>
    /// 主键Id
    /// </summary>
    [System.ComponentModel.DataAnnotations.Key]
    public Guid Id { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    [Required]
    public string Name { get; set; }
    /// <summary>
    /// 全名
    /// </summary>
    [Required]
    public string FullName { get; set; }

    /// <summary>
    /// 是否禁用
    /// </summary>
    public bool Disabled { get; set; }
  }
}
