/*
 * Converts between objects and JSON text, chosen by the command option. Serialize turns the input
 * option into a JSON string. Any other command does four things to the input text. It replaces
 * $(name) placeholders with escaped option values. It deserializes the text into an
 * OptionCollection. It resolves entries whose value begins with "$" against the options. It
 * publishes the collection as result. Undeclared options with bracketed keys then also publish
 * single fields of that collection as separate results. OutputMapping in the finally block copies
 * the results into the shared context.
 */
using JALRINIX.Station.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace JALRINIX.Workflow.Tasks
{
    public class JsonConvertTask : SuccessTask
    {
        public override TaskState StartupState => TaskState.Succeeded;

        public JsonConvertTask()
        {
        }
        protected override IEnumerable<Param> GetParameterDefinitionInternal()
        {

            return new List<Param>() {
                new Param { Name="command", DefaultValue=JsonConvertCommand.Serialize , ValueType=typeof(JsonConvertCommand), InputType=FormInputType.Select},
                new Param { Name="input"},
                new Param { Name="paramPattern", DefaultValue=@"\$\((?<name>[\$\w\[\]]+)\)"},
                new Param { Name="mapKeyPattern", DefaultValue=@"^\[(?<param>[\S]+)\]$"},
                new Param { Name="[result]", DefaultValue="$JsonConvertResult"}
            };
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                // If the command option is absent, the step serializes.
                var command = this.GetOption("command", JsonConvertCommand.Serialize);

                if (command == JsonConvertCommand.Serialize)
                {
                    var original = this.GetMandatoryOption<object>("input");
                    // 解析選項的值
                    var value= JsonConvert.SerializeObject(original);

                    this.Result("result", value);
                }
                else
                {
                    var paramPattern = this.GetOption("paramPattern", @"\$\((?<name>[\$\w\[\]]+)\)");
                    // The input must be present as a string here, or a KeyNotFoundException sends
                    // the task to Failed.
                    var msg = this.GetMandatoryOption<string>("input");

                    // 溶解 $() 變數
                    var paramMatches = Regex.Matches(msg, paramPattern);
                    // msg.Replace swaps every occurrence of the matched text at once, so a
                    // repeated placeholder is filled on its first match. Later identical matches
                    // find nothing left to replace.
                    foreach (Match match in paramMatches)
                    {
                        // 本次使用到的變數與對應值
                        var name = match.Groups["name"].ToString();
                        // When the option is missing, val is null and the escape returns null.
                        // string.Replace treats a null replacement as empty, so the placeholder is
                        // removed. Example: input {"a":"$(x)"} with x = say "hi" becomes {"a":"say
                        // \"hi\""}.
                        var val = this.GetOption<string>(name);
                        msg = msg.Replace(match.Value, this.EscapeStringValue( val));
                        Logging($"Replace input, origin value= {match.Value}, new value= {this.EscapeStringValue(val)}");
                    }
                    var mapKeyPattern = this.GetOption("mapKeyPattern", @"^\[(?<param>[\S]+)\]$");

                    // Text that is not valid JSON for this type throws here and ends in Failed.
                    OptionCollection original = JsonConvert.DeserializeObject<OptionCollection>(msg);
                    var newObj = new OptionCollection();
                    foreach (var item in original)
                    {
                        // 溶解  $變數
                        if (item.Value != null && item.Value.ToString().StartsWith("$"))
                        {
                            var val = this.GetOption<object>(item.Value.ToString());
                            newObj[item.Key] = val != null ? val : item.Value;
                        }
                        else
                        {
                            newObj[item.Key] = item.Value;
                        }
                        Logging($"Replace option {item.Value}, origin value= {item.Value}, new value= {newObj[item.Key]}");
                    }

                        // 輸出結果到 result變數
                    this.Result("result", newObj);


                    // 轉到其他選項，目前只支援一次
                    var mappings = this.GetOptions(mapKeyPattern, false).Where(o => !GetParameterDefinitionInternal().Select(p => p.Name).Contains(o.Key)).ToList();

                    // Only undeclared bracket keys count here. "[result]" is a declared parameter
                    // and is filtered out, while an option "[id]" yields Result("id",
                    // newObj["id"]). OutputMapping later copies that result to the context key
                    // held in the "[id]" option's value.
                    if (mappings.Count > 0)
                    {
                        foreach (var mapping in mappings)
                        {
                            Match match = Regex.Match(mapping.Key, mapKeyPattern);
                            if (match.Success)
                            {
                                var key = match.Groups["param"].ToString();

                                // A key that is absent from the deserialized collection gives
                                // whatever GetOption returns for it, and that value is still
                                // written as a result.
                                var val = newObj.GetOption<object>(key);

                                this.Result(key, val);
                            }
                        }
                    }

                    // This is only a text check that the trimmed input starts with "{". It is
                    // reached only after deserialization has succeeded.
                    var valid = msg.Trim().StartsWith("{");

                    // The result key is spelled "isJosn", and any mapping that reads it must use
                    // that exact spelling.
                    this.Result("isJosn", valid);
                }

                // Both branches end here, so any run that throws nothing ends in Succeeded.
                State = TaskState.Succeeded;

            }
            catch (Exception ex)
            {
                Logging(ex.Message, Microsoft.Extensions.Logging.LogLevel.Error, TaskState.Empty, true);
                Logging(ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Trace, TaskState.Empty, true);
                State = TaskState.Failed;
                Exception = ex;
                Message = ex.Message;
            }
            finally
            {
                OutputMapping();
                await StateChangedAsync();

            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again. Example: a"b\c becomes a\"b\\c. A null input returns null.
        /// </summary>
        private string EscapeStringValue(string value)
        {
            value = value?.Replace(@"\", @"\\");
            value = value?.Replace(@"""", @"\""");
            return value;
        }

    }
    
}
