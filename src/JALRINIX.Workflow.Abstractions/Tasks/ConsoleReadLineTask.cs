/*
 * Reads one line from standard input and publishes it as this step's result. Before blocking on
 * the read, the step sets itself to Pending and reports that. A successful read ends in Succeeded,
 * and any exception ends in Failed. In every case the finally block copies the results out and
 * reports the final state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JALRINIX.Workflow.Tasks
{
    public class ConsoleReadLineTask : WfTask
    {
        public override TaskState StartupState => TaskState.Succeeded;

        public ConsoleReadLineTask()
        {
        }
        protected override IEnumerable<Param> GetParameterDefinitionInternal()
        {

            // The bracketed name marks a result mapping. OutputMapping copies Results["result"] to
            // the context option "$ConsoleLine" unless an explicit "[result]" option names another
            // target.
            return new List<Param>() {
                new Param { Name="[result]", DefaultValue="$ConsoleLine"}
            };
        }

        protected override async Task ExecuteAsync()
        {
            try
            {

                State = TaskState.Pending;
                await StateChangedAsync();
                // Console.ReadLine returns null at end of input, and that null is stored as the
                // result unchanged.
                var readline = Console.ReadLine();
                
                Result("result", readline);


                // StartupState is Succeeded here, so this marks the read as done.
                State = StartupState;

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
