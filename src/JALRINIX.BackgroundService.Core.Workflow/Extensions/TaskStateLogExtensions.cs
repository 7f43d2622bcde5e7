/*
 * Turns workflow task states into log styling and prints a task's identity as a framed text block.
 * The state maps to a LogContextual, which the Logging overload forwards to the log manager. The
 * info printer builds key/value pairs and then frames them.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace JALRINIX.BackgroundService
{
    public static class TaskStateLogExtensions
    {
        public static LogContextual GetLogContextual(this JALRINIX.Workflow.TaskState state)
        {
            // Succeeded, Failed, Processing and Pending each get their own style; any other state
            // falls back to Info.
            switch(state)
            {
                case JALRINIX.Workflow.TaskState.Succeeded:
                    return LogContextual.Success;

                case JALRINIX.Workflow.TaskState.Failed:
                    return LogContextual.Danger;

                case JALRINIX.Workflow.TaskState.Processing:
                    return LogContextual.Warning;

                case JALRINIX.Workflow.TaskState.Pending:
                    return LogContextual.Active;
            }
            return LogContextual.Info;
        }

        public static void Logging( this ILogManager log,ILogSender sender,string message,LogLevel level ,JALRINIX.Workflow.TaskState state,string channel=null)
        {
            log.Logging(sender, message, level, state.GetLogContextual(),channel);
        }

        public static void PrintTaskInfo(this JALRINIX.Workflow.ITask task) 
        {
            // Logged at Information level with Pending state, so the block is styled as Active;
            // the leading newline starts the frame on its own line.
            task.Logging("\n"+task.GetTaskInfoFormattedString(),LogLevel.Information,JALRINIX.Workflow.TaskState.Pending, true);
        }

        public static string GetTaskInfoFormattedString(this JALRINIX.Workflow.ITask task)
        {
            var entryAssembly = Assembly.GetEntryAssembly();
            // The version shown is the product version of the entry assembly's file, that is the
            // host application, not this library.
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(entryAssembly.Location);
            var dict=new Dictionary<string,string>()
            {
                {"Id",task.Id.ToString() },
                {"Task",task.GetType().Name },
                {"Description",task.Description??"" },
                {"Version",versionInfo.ProductVersion }
            };
            return dict.GetFramedString();
        }

        /// <summary>
        /// The border is 104 asterisks, so a word padded to 100 plus "* " and " *" fits exactly.
        /// Longer words are not cut and push the right edge out.
        /// </summary>
        public static string GetFramedString(this IEnumerable<string> words)
        {
            StringBuilder sb = new();
            int totalLength = 100;
            string startEnd = new('*', totalLength + 4);
            sb.AppendLine(startEnd);
            foreach (var word in words)
            {
                sb.AppendFormat("* {0} *", word.PadRight(totalLength));
                sb.AppendLine();
            }
            sb.AppendLine(startEnd);
            return sb.ToString();
        }

        /// <summary>
        /// Keys are padded to 20 columns so values line up. Lines have no side borders and values
        /// are not cut, so the 64-star border only brackets the block.
        /// </summary>
        public static string GetFramedString(this IEnumerable<KeyValuePair<string,string>> words)
        {
            StringBuilder sb =  new();
            int totalLength = 60;
            string startEnd = new string('*', totalLength+4);
            sb.AppendLine(startEnd);
            foreach (var word in words)
            {
                sb.AppendFormat(" {0}: {1} ",  word.Key.PadRight(20),  word.Value);
                sb.AppendLine();
            }

            sb.AppendLine(startEnd);
            return sb.ToString();
        }
    }

}
