using JALRINIX.Station.Jobs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// 任务管理器客户端
    /// </summary>
    public interface IJobManagerClient
    {
        /// <summary>
        /// 任务注册
        /// </summary>
        /// <param name="job">任务数据</param>
        /// <param name="serviceId">服务节点ID</param>
        Task<(OperationResult result, Job job)> RegisteringAsync(Job job, Guid serviceId);
        /// <summary>
        /// 提交任务执行状态
        /// </summary>
        /// <param name="id">任务ID</param>
        /// <param name="state">任务执行状态</param>
        /// <param name="status">任务状态</param>
        /// <param name="log">日志</param>
        Task<OperationResult> PutJobStateAsync(
            Guid id, 
            JobState state, 
            JobStatus status,
            string log = null);
        /// <summary>
        /// 提交任务日志
        /// </summary>
        /// <param name="id">任务ID</param>
        /// <param name="state">任务执行状态</param>
        /// <param name="status">任务状态</param>
        /// <param name="log">日志</param>
        Task<OperationResult> PutJobLogAsync(
            Guid id,
            JobState state,
            JobStatus status,
            string log
            );
        /// <summary>
        /// 暂停任务
        /// </summary>
        /// <param name="id">任务ID</param>
        Task<OperationResult> PendingAsync(Guid id);
        /// <summary>
        /// 取消暂停
        /// </summary>
        /// <param name="id">任务ID</param>
        /// <param name="delaysOption">重试延时周期</param>
        /// <param name="failureCount">是否累加失败次数</param>
        Task<(OperationResult result, JobStatus? status)> UnPendingAsync(
            Guid id, 
            TimeSpan[] delaysOption, 
            bool failureCount);
        /// <summary>
        /// 更新任务参数
        /// </summary>
        Task<OperationResult> UpdateJobParametersAsync(
            Guid id, 
            IDictionary<string, object> parameters);
    }
}
