using Microsoft.Extensions.Logging;

namespace JALRINIX.Workflow;
/// <summary>
/// 节点调度器
/// </summary>
public interface IInvoker : ITask
{
    /// <summary>
    /// 任务返回后继续执行的事件
    /// </summary>
    EventHandler OnContinue { get; set; }
    /// <summary>
    /// 上下文创建者
    /// </summary>
    IContextFactory ContextFactory { get; set; }
    /// <summary>
    /// 是否正在工作中
    /// </summary>
    bool Running { get; set; }
    /// <summary>
    /// 上下文
    /// </summary>
    IContext InvokeContext { get; set; }

    /// <summary>
    /// 继续执行
    /// </summary>
    /// <param name="current">当前任务</param>
    Task ContinueAsync(ITask current);
    /// <summary>
    /// 报告状态
    /// </summary>
    /// <param name="sender">发送者</param>
    Task ReportAsync(ITask sender);

    /// <summary>
    /// 任务记录
    /// </summary>
    /// <param name="message">消息</param>
    /// <param name="level">记录级别</param>
    /// <param name="state">本次记录概述状态</param> 
    void TaskLogging(string message, LogLevel level = LogLevel.Information, TaskState state = TaskState.Empty);
}
