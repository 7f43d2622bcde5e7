namespace JALRINIX.Workflow;
/// <summary>
/// 任务创建工厂接口
/// </summary>
public interface ITaskFactory
{
    /// <summary>
    /// 获取指定任务类型的任务对象
    /// </summary>
    /// <param name="fullName">任务类型全名</param>
    /// <returns>返回任务实例; 没有找到时返回:null</returns>
    ITask? GetTask(string fullName);
    /// <summary>
    /// 获取指定任务类型的任务对象
    /// </summary>
    /// <param name="type">任务类型</param>
    /// <returns>返回任务实例; 没有找到时返回:null</returns>
    ITask? GetTask(Type type);
    /// <summary>
    /// 获取指定任务类型的任务对象
    /// </summary>
    /// <typeparam name="T">任务类型</typeparam>
    /// <returns>返回任务实例; 没有找到时返回:null</returns>
    ITask? GetTask<T>();
}
