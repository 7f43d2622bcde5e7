using System;
using System.Collections.Generic;

namespace JALRINIX.Station.Jobs
{
    /// <summary>
    /// 服务对象
    /// </summary>
    public class Service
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
        /// 端点，集群部署时建议使用反向代理地址
        /// </summary>
        public string EndPoint { get; set; }

        /// <summary>
        /// 是否被禁用
        /// </summary>
        public bool Disabled { get; set; }

        /// <summary>
        /// 运行能力
        /// </summary>
        public int Powerful { get; set; }

        /// <summary>
        /// 服务提供者Id
        /// </summary>
        public Guid? ServiceProviderId { get; set; }

        /// <summary>
        /// 服务提供者
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ServiceProviderId")]
        public virtual ServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// 修改标记
        /// </summary>
        [System.ComponentModel.DataAnnotations.Timestamp]
        public byte[] Revision { get; set; }

        /// <summary>
        /// 作业模版集合
        /// </summary>
        public virtual List<ServiceJobTemplate> ServiceJobTemplates { get; set; }

        /// <summary>
        /// 上次在线时间
        /// </summary>
        public DateTimeOffset? LastOnline { get; set; }
        /// <summary>
        /// 是否可用状态标识
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.DatabaseGenerated(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Computed)]
        public bool IsAvailable { get; set; }
    }
}
