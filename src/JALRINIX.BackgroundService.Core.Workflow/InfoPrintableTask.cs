/*
 * Prints the task's framed info block when started, then runs the base start; Invoker is set first
 * so it is available while printing.
 */
using JALRINIX.BackgroundService;

namespace JALRINIX.Workflow
{
    public abstract class InfoPrintableTask:BgTask
    {
        public override System.Threading.Tasks.Task StartAsync(IInvoker invoker, System.Threading.CancellationToken cancellationToken = default)
        {
            Invoker = invoker;
            this.PrintTaskInfo();
            return base.StartAsync(invoker, cancellationToken);
        }
    }

}
