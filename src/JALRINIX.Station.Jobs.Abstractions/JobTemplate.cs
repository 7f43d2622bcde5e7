using System;
using System.Collections.Generic;

namespace JALRINIX.Station.Jobs
{
    /// <summary>
    /// 作业对象
    /// </summary>
    public class JobTemplate
    {
        /// <summary>
        /// 作业Id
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
        /// 作业类型
        /// </summary>
        public Guid JobTypeId { get; set; }

        /// <summary>
        /// 作业类型
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("JobTypeId")]
        public virtual JobType JobType { get; set; }

        /// <summary>
        /// 参数集合，以json保存，持久化的时候，解析并保存到JobTamplateParameter类型中
        /// </summary>
        public string Parameters { get; set; }

        /// <summary>
        /// 序列化后的任务ITask的序列号字符串，需要时直接用
        /// </summary>
        public string SerializedData { get; set; }

        /// <summary>
        /// 修改标记
        /// </summary>
        public byte[] Revision { get; set; }

        /// <summary>
        /// 是否已禁用
        /// </summary>
        public bool Disabled { get; set; }

        /// <summary>
        /// 是否允许手动执行
        /// </summary>
        public bool ManualEnabled { get; set; }

        /// <summary>
        /// 手工操作的运行要求，GJSON格式{ "total": 100, ""}
        /// </summary>
        public string ManualOperationRequirement { get; set; }

        /// <summary>
        /// 服务集合
        /// </summary>
        public virtual List<ServiceJobTemplate> ServiceJobTemplates { get; set; }
    }
}
