/*
 * Defines the contract for running a background job: a non-generic base that exposes an error
 * message, a result state and JSON log data, and a generic form that holds the job and runs it
 * asynchronously with progress, a job manager client and cancellation.
 */
using JALRINIX.Station.Jobs;
using System;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// 后台任务调用接口
    /// </summary>
    public interface IJobInvoker
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        string Message { get; set; }
        /// <summary>
        /// 获取执行结果
        /// </summary>
        JobState GetResult();
        /// <summary>
        /// 日志数据（Json格式的字符串）
        /// </summary>
        string GetLogData();
    }
    /// <summary>
    /// 后台任务调用接口
    /// </summary>
    public interface IJobInvoker<TJob> : IJobInvoker
    {
        /// <summary>
        /// The job instance this invoker works on.
        /// </summary>
        TJob Job { get; }
        /// <summary>
        /// Runs the job and returns an OperationResult with the outcome.
        /// </summary>
        Task<OperationResult> InvokeAsync(
            IBackgroundService service, 
            TJob job, 
            IProgress<JobProgress> progress,
            IJobManagerClient jobManager, 
            System.Threading.CancellationToken cancellationToken);
    }
}
