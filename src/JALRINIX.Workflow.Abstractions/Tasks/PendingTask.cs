/*
 * Does no work of its own. After one Task.Yield it takes its final state from the "state" option,
 * falling back to the inherited startup state Pending. The finally block then maps the results and
 * reports that state to the invoker.
 */
using System;
using System.Threading.Tasks;

namespace JALRINIX.Workflow.Tasks
{
    public class PendingTask : WfTask
    {
        public PendingTask()
        {
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                await Task.Yield();
                // 記得要設定結果

                State = this.GetOption("state", StartupState);

            }
            catch (Exception ex)
            {
                Logging(ex.Message, Microsoft.Extensions.Logging.LogLevel.Error, TaskState.Empty, true);
                Logging(ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Trace, TaskState.Empty, true);
                State = TaskState.Failed;
                Exception = ex;
                Message = ex.Message;
                ;
            }
            finally
            {
                OutputMapping();
                await StateChangedAsync();

            }
        }
    }
}
