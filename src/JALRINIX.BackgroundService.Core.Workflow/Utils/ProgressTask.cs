/*
 * Lets a task start with a progress reporter. The reporter is stored in a public field before the
 * normal start runs, so the work can report through it.
 */
using JALRINIX.Workflow;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    public abstract class ProgressTask<TProgress>:ExecutableTask
    {

        public IProgress<TProgress> Progress;
        public virtual Task StartAsync(IInvoker invoker, IProgress<TProgress> progress, CancellationToken cancellationToken = default(CancellationToken))
        {
            Progress = progress;
            return StartAsync(invoker, cancellationToken);
        }
    }

}
