using JALRINIX.Station.Jobs;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// 任务队列行为接口
    /// </summary>
    public interface IJobQueue
    {
        /// <summary>
        /// 任务类型ID，用于查找加入队列时对任务类型的过滤
        /// </summary>
        Guid JobTypeId { get; set; }
        /// <summary>
        /// 队列名称
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// 入队事件
        /// </summary>
        event EventHandler<JobQueueEventArgs> OnQueued;
        /// <summary>
        /// 出队事件
        /// </summary>
        event EventHandler<JobQueueEventArgs> OnDequeued;
        /// <summary>
        /// 设置容量大小
        /// </summary>
        void SetSize(int size);
        /// <summary>
        /// 容量是否已满
        /// </summary>
        bool IsFull { get; }
        /// <summary>
        /// 队列大小
        /// </summary>
        int Size { get; }
        /// <summary>
        /// 队列中任务总数
        /// </summary>
        int Count { get; }
    }
    /// <summary>
    /// 任务队列服务接口
    /// </summary>
    public interface IJobQueue<TJob> : IJobQueue
    {
        /// <summary>
        /// 当从队列中取出一个 job 时
        /// </summary>
        Task<TJob> DequeueAsync(CancellationToken cancellationToken);
        /// <summary>
        /// 进入队列
        /// </summary>
        void Queue(TJob job);
        /// <summary>
        /// 获取作业队列中的任务
        /// </summary>
        IEnumerable<TJob> GetJobs();
    }
    /// <summary>
    /// 可优先的任务队列接口
    /// </summary>
    public interface IPrioritizedJobQueue<TJob, TId> : IJobQueue<TJob>
    {
        /// <summary>
        /// 队列变更事件
        /// </summary>
        event EventHandler<JobQueueEventArgs> OnChanged;
        /// <summary>
        /// 移动作业队列任务到顶部
        /// </summary>
        /// <param name="id">任务ID</param>
        OperationResult MoveToTop(TId id);
        /// <summary>
        /// 上移作业队列任务
        /// </summary>
        /// <param name="id">任务ID</param>
        OperationResult MoveUp(TId id);
        /// <summary>
        /// 设置任务队列中，需要作业的任务ID
        /// </summary>
        /// <param name="id">任务ID</param>
        /// <param name="index">位置索引，0开始</param>
        OperationResult MoveTo(TId id, int index);
    }
}
