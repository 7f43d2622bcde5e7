using JALRINIX.Station.Jobs;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// 作业服务通知
    /// </summary>
    public interface IServiceNotification
    {
        /// <summary>
        /// 作业服务通知
        /// </summary>
        /// <param name="serviceEvent">服务事件日志模型</param>
        Task NoticeAsync(ServiceEventLog serviceEvent);
        /// <summary>
        /// 作业服务通知
        /// </summary>
        /// <param name="serviceEvents">服务事件日志模型数组</param>
        Task NoticeAsync(ServiceEventLog[] serviceEvents);
    }
}
