using System;

namespace JALRINIX.Station.Jobs
{
    /// <summary>
    /// 服务可执行作业
    /// </summary>
    [System.ComponentModel.DisplayName("Service's job templates")]
    public class ServiceJobTemplate
    {
        /// <summary>
        /// 服务Id
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public Guid ServiceId { get; set; }

        /// <summary>
        /// 服务
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ServiceId")]
        public virtual Service Service { get; set; }

        /// <summary>
        /// 作业模版Id
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public Guid JobTemplateId { get; set; }

        /// <summary>
        /// 作业模版
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("JobTemplateId")]
        public virtual JobTemplate JobTemplate { get; set; }

        /// <summary>
        /// 选项
        /// </summary>
        public string Options { get; set; }

        /// <summary>
        /// 是否禁用
        /// </summary>
        public bool Disabled { get; set; }
    }
}
