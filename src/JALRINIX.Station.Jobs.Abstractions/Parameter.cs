using System;

namespace JALRINIX.Station.Jobs
{
  /// <summary>
  /// Each parameter belongs to one job type through the JobTypeId foreign key; RestrictedListId may
  /// be null, and Value is kept as raw bytes.
  /// </summary>
  public class Parameter
  {
    /// <summary>
    /// 主键Id
    /// </summary>
    [System.ComponentModel.DataAnnotations.Key]
    public Guid Id { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 说明
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// 数据类型
    /// </summary>
    public string DataType { get; set; }

    /// <summary>
    /// 作业类型Id
    /// </summary>
    public Guid JobTypeId { get; set; }

    /// <summary>
    /// 数据列表Id
    /// </summary>
    public Guid? RestrictedListId { get; set; }

    /// <summary>
    /// 是否允许多值
    /// </summary>
    public bool Multiple { get; set; }

    /// <summary>
    /// 值
    /// </summary>
    public byte[] Value { get; set; }

    /// <summary>
    /// 作业类型
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.ForeignKey("JobTypeId")]
    public virtual JobType JobType { get; set; }
  }
}
