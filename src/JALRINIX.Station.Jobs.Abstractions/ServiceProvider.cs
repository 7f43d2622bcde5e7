using System;

namespace JALRINIX.Station.Jobs
{
    /// <summary>
    /// 服务提供者，可以同时处理某种作业或全部作业，只处理当前不处理已经注册的作业
    /// </summary>
    public class ServiceProvider
    {
        /// <summary>
        /// 主键Id
        /// </summary>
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
        /// 修改标记
        /// </summary>
        public byte[] Revision { get; set; }
    }
}
