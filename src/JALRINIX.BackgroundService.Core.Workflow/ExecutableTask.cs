using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using JALRINIX.Station.ComponentModel;

namespace JALRINIX.Workflow
{
    /// <summary>
    /// Runs ExecuteAsync when started in the Processing state. StopAsync cancels that run.
    /// </summary>
    public abstract class ExecutableTask:OutputMergeableTask,IExecutableTask
    {
        private Task _executingTask;
        public ExecutableTask()
        {
        }
        /// <summary>
        /// 异步开始任务,
        /// 如果设置了Wait=true,则返回
        /// 的Task需要等待任务执行完毕才Complate
        /// </summary>
        public override Task StartAsync(IInvoker invoker, CancellationToken cancellationToken=default)
        {
            Invoker = invoker;
            // Results are reset on every start, so a previous run's values are not merged again.
            Results = new Dictionary<string, object>();
            // The "state" option overrides StartupState. Any state other than Processing returns
            // at once without executing.
            State = GetOption("state", StartupState);
            if(this.State== TaskState.Processing )
            {
                // The previous source is disposed before it is replaced. It is linked so that
                // cancelling the caller's token also cancels this task.
                _cts?.Dispose();
                _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Store the task we're executing
                var wait = GetOption<bool>("wait");
                 
                _executingTask =  ExecuteAsync();
                // If the task is completed then return it,
                // this will bubble cancellation and failure to the caller
                if (wait)
                {
                    return _executingTask;
                }
                // A task that has already finished is returned, so a synchronous failure or
                // cancellation reaches the caller. A running task is not awaited unless "wait" is
                // set.
                if (_executingTask.IsCompleted)
                {
                    return _executingTask;
                }
                // Otherwise it's running
                return Task.CompletedTask;
            }
            else
            {
                return Task.CompletedTask;

            }

        }

        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            // Stop called without start
            if (_executingTask == null)
            {
                return;
            }

            // Signal cancellation to the executing method
            _cts.Cancel();
            // Waits at most 20 seconds, or less if the stop token fires. A task still running
            // after that is left running.
            if (!_executingTask.IsCompleted)
            {
                // Wait until the task completes or the stop token triggers
                await Task.WhenAny(_executingTask, Task.Delay(20000, cancellationToken));
            }
            // Throw if cancellation triggered
            cancellationToken.ThrowIfCancellationRequested();

         
        }

        /// <summary>
        /// Calls made through the ITask interface are routed to this class's Result.
        /// </summary>
        void ITask.Result(string key, object value)
        {
            this.Result(key, value);
        }

      
    }

}
