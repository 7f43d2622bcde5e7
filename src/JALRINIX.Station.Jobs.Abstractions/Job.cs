using System;

namespace JALRINIX.Station.Jobs
{
    /// <summary>
    /// 作业
    /// </summary>
    public class Job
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
        /// 作业模版Id
        /// </summary>
        public Guid? JobTemplateId { get; set; }

        /// <summary>
        /// 参数
        /// </summary>
        public string Parameters { get; set; }

        /// <summary>
        /// 服务Id
        /// </summary>
        public Guid? ServiceId { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public JobStatus JobStatus { get; set; }

        /// <summary>
        /// 作业执行状态
        /// </summary>
        public JobState JobState { get; set; }

        /// <summary>
        /// 父作业Id
        /// </summary>
        public Guid? ParentId { get; set; }

        /// <summary>
        /// 父作业
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ParentId")]
        public virtual Job Parent { get; set; }

        /// <summary>
        /// 优先级
        /// </summary>
        public Priority Priority { get; set; }

        /// <summary>
        /// 创建用户
        /// </summary>
        public string CreatedUser { get; set; }

        /// <summary>
        /// 状态日志
        /// </summary>
        public string StatesLog { get; set; }

        /// <summary>
        /// 资产Id
        /// </summary>
        public Guid? AssetId { get; set; }

        /// <summary>
        /// 执行服务，这是一个外键，关联代码： s => s.ServiceId, (j, s) => new { j, s }
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ServiceId")]
        public virtual Service Service { get; set; }

        /// <summary>
        /// 作业模版，这是一个外键，关联代码: t => t.JobTemplateId, (j, t) => new Job{j, t}
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("JobTemplateId")]
        public virtual JobTemplate JobTemplate { get; set; }

        /// <summary>
        /// 创建日期
        /// </summary>
        public DateTimeOffset CreatedDate { get; set; }

        /// <summary>
        /// 执行日期
        /// </summary>
        public DateTimeOffset? StartedDate { get; set; }

        /// <summary>
        /// 处理完成日期
        /// </summary>
        public DateTimeOffset? ProcessedDate { get; set; }

        /// <summary>
        /// 尝试次数
        /// </summary>
        public int TriedCount { get; set; }
    }
}
