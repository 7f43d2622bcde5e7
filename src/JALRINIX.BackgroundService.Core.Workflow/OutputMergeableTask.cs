/*
 * Copies selected task results into the invoker's shared context options after a task runs,
 * appending to whatever the context already holds under the target key. An option whose key
 * matches a merge pattern names a result inside the parentheses and a target key as its value.
 * Parameter definitions that match the pattern supply a default target when no such option was
 * given. Values are flattened into lists, so several tasks can build up one key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JALRINIX.Workflow
{
    public abstract class OutputMergeableTask : InfoPrintableTask
    {
        public override void OutputMapping()
        {
            base.OutputMapping();
            // Nothing is merged unless both an invoker and a result dictionary exist.
            if (Invoker != null && Results != null)
            {
                var parameters = GetParameterDefinitionInternal();
                var mapped = new List<string>();
                // The pattern is itself an option. With the default, an option "(Rows)" =
                // "AllRows" merges Results["Rows"] into context key "AllRows". A missing result
                // merges nothing, since MergeOutput ignores null.
                string keyPattern = GetOption("mergeKeyPattern", @"^\((?<param>[\S]+)\)$");
                var outputs = GetOptions(keyPattern);
                if (outputs.Count() > 0)
                {
                    foreach (var output in outputs)
                    {
                        var match = Regex.Match(output.Key, keyPattern);
                        if (match.Success)
                        {
                            var resultKey = match.Groups["param"].ToString();
                            mapped.Add(output.Key);
                            var resultValue = Results.GetValueOrDefault(resultKey);
                            var targetKey = output.Value?.ToString();
                            if (string.IsNullOrEmpty(targetKey))
                            {
                                Logging("Not merge " + output.Key, Microsoft.Extensions.Logging.LogLevel.Debug, TaskState.Pending, true);
                            }
                            else
                            {
                                MergeOutput(targetKey, resultValue);
                            }
                        }
                    }
                }
                // Parameters already given as options are skipped. An explicit option therefore
                // overrides the definition's default target, even one with an empty target that
                // turns the merge off.
                var unmapped = parameters.Where(p => !mapped.Contains(p.Name)).ToList();
                foreach (var item in unmapped)
                {
                    var match = Regex.Match(item.Name, keyPattern);
                    if (match.Success)
                    {
                        var resultKey = match.Groups["param"].ToString();
                        var resultValue = Results.GetValueOrDefault(resultKey);
                        var targetKey = item.DefaultValue.ToString();
                        if (string.IsNullOrEmpty(targetKey))
                        {
                            Logging("Not merge " + item.Name, Microsoft.Extensions.Logging.LogLevel.Debug, TaskState.Pending, true);
                        }
                        else
                        {
                            MergeOutput(targetKey, resultValue);
                        }
                    }
                }
            }
        }

        protected virtual void MergeOutput(string key, object value)
        {
            // Null values are dropped, so a missing result never creates or changes a context key.
            if (value == null)
                return;
            Logging($"Merge {key} from {SubMessage(value?.ToString())}", Microsoft.Extensions.Logging.LogLevel.Debug, TaskState.Pending, true);

            // 创建一个包含新对象的列表
            var newMessages = new List<object>();

            // 如果值已经是一个列表，则添加其所有元素到新消息列表中
            if (value is IEnumerable<object> messageList)
            {
                newMessages.AddRange(messageList);
            }
            else
            {
                // 如果值是单个对象，则直接添加到新消息列表中
                newMessages.Add(value);
            }

            // 检查键是否存在于执行上下文中
            if (!Invoker.InvokeContext.Options.ContainsKey(key))
            {
                // 如果不存在，创建一个新的键并添加新消息列表
                Logging($"Added {newMessages.Count} objects to {key}.", Microsoft.Extensions.Logging.LogLevel.Debug, TaskState.Pending, true);
                Invoker.InvokeContext.Options[key] = newMessages;
            }
            else
            {
                // 如果存在，获取现有的消息列表
                var existingList = Invoker.InvokeContext.Options[key] as IEnumerable<object> ?? new List<object> { Invoker.InvokeContext.Options[key] };
                if (existingList != null)
                {
                    var mergedList = existingList.ToList(); // 创建现有消息列表的副本
                    mergedList.AddRange(newMessages); // 将新消息添加到副本列表中
                    Logging($"Added {newMessages.Count} objects to {key}. Current count: {mergedList.Count}", Microsoft.Extensions.Logging.LogLevel.Debug, TaskState.Pending, true);

                    Invoker.InvokeContext.Options[key] = mergedList; // 更新执行上下文中的值
                }
            }
        }
        private string SubMessage(string message, int length=5000)
        {
            if (message == null)
            {
                return "";
            }
            // With the default length of 5000, a message longer than 4997 characters becomes its
            // first 4997 characters plus "...", at most 5000 long.
            if (message.Length>(length -3 ))
            { 
                return message.Substring(0, length-3)+"...";
            }

            return message;
            
        }
    }
}
