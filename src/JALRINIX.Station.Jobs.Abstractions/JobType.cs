using System;

namespace JALRINIX.Station.Jobs
{
  /// <summary>
  /// 作业类型
  /// </summary>
  public class JobType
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
    /// 参数集合，以jsonschema格式保存，持久化的时候，解析并保存到JobParameter类型中
    /// </summary>
    public string Parameters { get; set; }

    /// <summary>
    /// 修改标记
    /// </summary>
    [System.ComponentModel.DataAnnotations.Timestamp]
    public byte[] Revision { get; set; }
  }
}
