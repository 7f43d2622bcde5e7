using System;

namespace JALRINIX.Station.Jobs
{
    /// <summary>
    /// 服务事件记录
    /// </summary>
    public class ServiceEventLog
    {
        /// <summary>
        /// 主键Id
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public Guid Id { get; set; }

        /// <summary>
        /// 事件名称
        /// </summary>
        public string EventName { get; set; }

        /// <summary>
        /// 服务Id
        /// </summary>
        public Guid ServiceId { get; set; }

        /// <summary>
        /// 显示名称
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 事件日期
        /// </summary>
        public DateTimeOffset DateTime { get; set; }

        /// <summary>
        /// 创建服务用户
        /// </summary>
        public string CreatedUser { get; set; }

        /// <summary>
        /// 服务
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ServiceId")]
        public virtual Service Service { get; set; }
    }
}
