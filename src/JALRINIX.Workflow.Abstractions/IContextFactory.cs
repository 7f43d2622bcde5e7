namespace JALRINIX.Workflow;
/// <summary>
/// 上下文工厂
/// </summary>
public interface IContextFactory
{

    /// <summary>
    /// 获取一组任务
    /// </summary>
    /// <param name="id">任务Id</param>
    Task<(OperationResult code, IContext? context)> GetContextAsync(Guid id);

    /// <summary>
    ///  从工作流Json内容加载
    /// </summary>
    /// <param name="data">包含有工作流任务、任务与任务的连线、工作流配置的Json数据</param>
    Task<(OperationResult code, IContext? context)> FromJsonAsync(string data);

    /// <summary>
    /// 获取工作流数据
    /// </summary>
    /// <param name="id">获取工作流任务、任务与任务的连线、工作流配置ID</param>
    Task<(OperationResult code, IDictionary<Guid, OptionCollection>? tasks, IEnumerable<WfLink>? links)> GetWorkflowDataAsync(Guid id);
}
