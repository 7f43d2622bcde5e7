namespace JALRINIX.Workflow;

/// <summary>
/// 上下文抽象
/// </summary>
public interface IContext:IDisposable
{
    #region Properties
    /// <summary>
    /// 设置 
    /// </summary>
    IDictionary<string, object> Options { get; set; }
    /// <summary>
    /// 获取 开始任务
    /// </summary> 
    ITask Start { get; set; }
    /// <summary>  
    /// 获取 任务集合
    /// </summary>
    List<ITask> Tasks { get; set; }
    #endregion Properties

    #region Methods

    /// <summary>
    /// 设置开始任务
    /// </summary>
    /// <param name="taskId">任务ID</param>
    Task SetStartTaskAsync(Guid taskId);

    /// <summary>
    /// 获取下一组任务集合
    /// </summary>
    /// <returns>任务集合</returns>
    Task<List<ITask>> GetNextTasksAsync(ITask current);

    /// <summary>
    /// 获取目标(下级)任务Id集合
    /// </summary>
    /// <param name="current">当前任务Id</param>
    /// <returns>结果集合</returns>
    Task<IDictionary<Guid, TaskState>> GetTargetTaskIdsAsync(Guid current);
    /// <summary>
    /// 获取将来源(上级)有关的任务Id集合
    /// </summary>
    /// <param name="current">当前任务Id</param>
    /// <returns>结果集合</returns>
    Task<IDictionary<Guid, TaskState>> GetSourceTaskIdsAsync(Guid current);
    /// <summary>
    /// 流程合法性验证
    /// </summary>
    /// <returns>操作结果;成功:OK,在执行过程中出现错误:Error,流程没有任何任务或没有开始任务时:NoTasks.</returns>
    Task<OperationResult> VerifyAsync();

    /// <summary>
    /// 节点合法性验证
    /// </summary>
    /// <param name="task">当前节点</param>
    /// <returns>操作结果;成功:OK,在执行过程中出现错误:Error,节点没有上级任务时:NoTasks</returns>
    Task<OperationResult> StateVerifyAsync(ITask task);
    #endregion Methods
}
