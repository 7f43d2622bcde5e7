using Microsoft.Extensions.Logging;
namespace JALRINIX.Workflow;
/// <summary>
/// 任务
/// </summary>
public interface ITask
{
    /// <summary>
    /// 设置 任务Id
    /// </summary>
    Guid Id { get; set; }
    /// <summary>
    /// 获取或设置 业务标题
    /// </summary>
    string Description { get; set; }
    /// <summary>
    /// 获取 状态是否发生改变
    /// </summary>
    bool StateChanged { get; }
    /// <summary>
    /// 获取或设置 返回任务的状态  
    /// </summary>
    TaskState State { get; set; }
    /// <summary>
    /// 获取 返回任务执行时的初始状态
    /// </summary>
    TaskState StartupState { get; }
    /// <summary>
    /// 获取或设置 返回任务执行时的消息
    /// </summary>
    string? Message { get; set; }
    /// <summary>
    /// 获取或设置 返回任务执行时的异常
    /// </summary>
    Exception? Exception { get; set; }
    /// <summary>
    /// 获取或设置 获取或设置任务执行时参数设置
    /// </summary>
    IDictionary<string, object>? Options { get; set; }
    /// <summary>
    /// 获取 返回任务执行结果
    /// </summary>
    IDictionary<string, object>? Results { get; set; }
    /// <summary>
    /// 出现错误时是否停止工作流
    /// </summary>
    bool ReportIfError { get; set; }
    /// <summary>
    /// 成功执行后是否停止工作流
    /// </summary>
    bool ReportIfSuccess { get; set; }
    /// <summary>
    /// 设置/获取 调度器
    /// </summary>
    IInvoker? Invoker { get; set; }
    /// <summary>
    /// 取消令牌
    /// </summary>
    CancellationToken _ct { get; }

    /// <summary>
    /// 执行此任务前的数据转换
    /// </summary>
    /// <param name="invoker">调度器</param>
    Task StartAsync(IInvoker invoker, CancellationToken cancellationToken = default);
    /// <summary>
    /// 获取下一任务集合
    /// </summary>
    /// <returns>任务集合</returns>
    Task<List<ITask>> GetNextTasksAsync();

    /// <summary>
    ///  当任务状态发生改变时执行的动作
    /// </summary>  

    Task StateChangedAsync();
    /// <summary>
    /// 重置任务状态
    /// </summary>
    void ResetState();

    /// <summary>
    /// 获取选项
    /// </summary>
    /// <typeparam name="T">任意类型</typeparam>
    /// <param name="option">选项名称</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>结果数据</returns>
    T GetOption<T>(string option, T defaultValue = default!);
    /// <summary>
    /// 获取强制输入的选项
    /// </summary>
    /// <param name="option">选项名称</param>
    /// <param name="example">样本</param>
    /// <returns>结果</returns> 
    /// <exception cref="WorkflowTaskException">当指定属性没有找到时抛出</exception>
    T GetMandatoryOption<T>(string option, T example);
    /// <summary>
    /// 输出映射
    /// </summary>
    void OutputMapping();
    /// <summary>
    /// 任务执行结果
    /// </summary>
    /// <param name="key">结果键</param>
    /// <param name="value">结果值</param> 
    void Result(string key, object value);

    /// <summary>
    /// 获取参数定义
    /// </summary>
    IEnumerable<Param> GetParameterDefinition();

    /// <summary>
    /// 任务执行时的参数记录
    /// </summary>
    /// <returns>记录</returns>
    LogData GetRunLog();

    /// <summary>
    /// 写入任务日志
    /// </summary>
    /// <param name="message">消息</param>
    /// <param name="level">记录级别</param>
    /// <param name="state">本次记录概述状态</param>
    /// <param name="self">是否写入自己的任务日志Message</param>
    void Logging(string message, LogLevel level = LogLevel.Information, TaskState state = TaskState.Empty, bool self = true);
}
