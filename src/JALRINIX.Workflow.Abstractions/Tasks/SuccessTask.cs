/*
 * A task that sets its state from the "state" option, falling back to Succeeded, and marks itself
 * Failed with the exception recorded if that throws.
 */
namespace JALRINIX.Workflow.Tasks;
public class SuccessTask : WfTask
{
    /// <summary>
    /// 启动状态 
    /// </summary>
    public override TaskState StartupState => TaskState.Succeeded;
    /// <summary>
    /// 构造函数
    /// </summary>
    public SuccessTask() : base() { }
    /// <summary>
    /// 执行操作
    /// </summary>
    protected async override Task ExecuteAsync()
    {
        try
        {
            await Task.Yield();
            State = this.GetOption("state", StartupState);
        }
        catch (Exception ex)
        {
            Logging(ex.Message, level: Microsoft.Extensions.Logging.LogLevel.Error);
            Logging(ex.StackTrace!, Microsoft.Extensions.Logging.LogLevel.Trace);
            State = TaskState.Failed;
            Exception = ex;
            Message = ex.Message;
        }
        finally
        {
            // Placed in finally, so results are mapped and StateChangedAsync is called after both
            // success and failure.
            OutputMapping();
            await StateChangedAsync();
        }
    }
}
