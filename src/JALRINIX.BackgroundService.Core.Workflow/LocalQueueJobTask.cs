using JALRINIX.BackgroundService;
using JALRINIX.Station.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.Workflow
{
    /// <summary>
    /// Queues the "input" jobs. They all go to the job dispatcher's queue, or each goes to the
    /// queue of its own template.
    /// </summary>
    public class LocalQueueJobTask : WfTask
    {
        IServiceProvider _serviceProvider;
        public LocalQueueJobTask(IServiceProvider serviceProvider)
        {
            this.Description = "Add job to local queue for service dispatch";
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// "input" defaults to $SyncPending. "[count]" defaults to $ProcessedCount.
        /// </summary>
        protected override IEnumerable<Param> GetParameterDefinitionInternal()
        {
            return new List<Param>()
            {
                new Param(){ Name="input",Value="$SyncPending"},
                new Param(){ Name="forJobDispatch",DefaultValue=false,ValueType=typeof(bool),InputType=JALRINIX.Station.ComponentModel.FormInputType.Checkbox},
                new Param(){ Name="[count]",  DefaultValue="$ProcessedCount"}
            };
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                var pool = _serviceProvider.GetRequiredService<JobQueuePool<IJobQueue<Job>, Job>>();
                var forJobDispatch = GetOption<bool>("forJobDispatch");
                var input = GetMandatoryOption<IEnumerable<Job>>("input");
                if (forJobDispatch)
                {
                    // The dispatcher queue is created when absent, so this path never skips a job.
                    var queue = pool.GetOrCreate(JobDispatcherBuilderExtensions.JobDispatcherType, "Job dispatcher");
                    foreach (var item in input)
                    {
                        queue.Queue(item);
                    }
                }
                else
                {
                    foreach (var item in input)
                    {
                        // A job whose template has no queue is logged and skipped. A null
                        // JobTemplateId throws here, which fails the task after earlier jobs were
                        // already queued.
                        var queue = pool.Get(item.JobTemplateId.Value);
                        if (queue == null)
                        {
                            Logging($"JobQueue for template {item.JobTemplateId.Value} not found", LogLevel.Information, TaskState.Pending, true);
                        }
                        else
                        {
                            queue.Queue(item);
                        }
                    }
                }
                // Counts every input job, skipped ones included, and enumerates input a second
                // time.
                Result("count", input.Count());
                State = TaskState.Succeeded;
            }
            catch (Exception ex)
            {
                Logging(ex.Message, LogLevel.Error, TaskState.Pending, true);
                Logging(ex.StackTrace, LogLevel.Trace, TaskState.Pending, true);
                State = TaskState.Failed;
                Exception = ex;
                Message = ex.Message;
            }
            finally 
            {
                // Runs on success and on failure alike, so outputs are merged and the final state
                // is always announced.
                OutputMapping();
                await StateChangedAsync();
            }
        }
    }

}
