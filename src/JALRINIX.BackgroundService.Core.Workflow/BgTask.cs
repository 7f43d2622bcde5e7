/*
 * Gives workflow tasks shared option handling. Three result-reporting switches are put in front of
 * each subclass's own parameter definitions. Option values can be read back as typed sequences in
 * three ways: a direct cast, JSON array text, or delimited JSON items. Result keys are unwrapped
 * from one pair of brackets before they reach the base result store.
 */
using JALRINIX.Station.ComponentModel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JALRINIX.Workflow
{
    public abstract class BgTask:WfTask
    {


        /// <summary>
        /// Subclass parameters from GetParameterDefinitionInternal come after the three common
        /// switches, so the common ones always lead the list.
        /// </summary>
        public override IEnumerable<Param> GetParameterDefinition()
        {
            return new List<Param>()
            {
                new Param()
                {
                    Name="ReportIfError",
                    DefaultValue=true,
                    ValueType=typeof(bool),
                    InputType=FormInputType.Checkbox,
                    Description="Report Error to Invoker to stop invoke context and report job failure"
                },
                new Param()
                {
                    Name="ReportIfSuccess",
                    DefaultValue=false,
                    ValueType=typeof(bool),
                    InputType=FormInputType.Checkbox,
                    Description="Report Success to Invoker to stop invoke context and report job succeeded"
                },
                new Param()
                {
                    Name="FinalFailure",
                    DefaultValue=false,
                    InputType=FormInputType.Checkbox,
                    Description="Allow Invoker continue invoke context but job will be report failure finally"
                }

            }.Concat(GetParameterDefinitionInternal());
        }

        public bool FinalFailure
        {
            get 
            {
                // Falls back to false only when Options is null; otherwise the stored option
                // decides.
                return Options?.GetOption<bool>("FinalFailure") ?? false;
            }
        }
        /// <summary>
        /// Tries a plain cast first and keeps it only when no element was dropped. If any element
        /// is not already a T, the counts differ and the value is round-tripped through JSON into T
        /// instead. A missing option makes Count throw on null, which is swallowed, and the
        /// round-trip of null returns null.
        /// </summary>
        protected virtual IEnumerable<T> GetEnumerable<T>(string name)
        {
            var input = GetOption(name, (IEnumerable<object>)null);
            try
            {
                var result = input?.OfType<T>();
                if (result.Count() == input.Count())
                {
                    return result;
                }
            }
            catch (Exception )
            {
                
            }

            return JsonConvert.DeserializeObject<IEnumerable<T>>(JsonConvert.SerializeObject(input));

        }

        protected virtual IEnumerable<T> GetJsonAsEnumerable<T>(string name)
        {
            var input = this.GetOptionAsString(name, null, "\\$\\((?<name>[\\$\\w\\[\\]]+)\\)");

            // Brackets are added only where missing, so "1,2" becomes "[1,2]" and a lone object
            // becomes a one-element array. Empty or missing input gives an empty list.
            if (!string.IsNullOrEmpty(input))
            {
                if (!input.StartsWith("["))
                {
                    input = $"[{input}";
                }
                if (!input.EndsWith("]"))
                { input = $"{input}]"; }
                return JsonConvert.DeserializeObject<IEnumerable<T>>(input);
            }
            else
            {
                return new List<T>();
            }

        }
        protected virtual IEnumerable<T> GetStringAsEnumerable<T>(string name)
        {
            var input = this.GetOptionAsString(name, null, "\\$\\((?<name>[\\$\\w\\[\\]]+)\\)");
            if (!string.IsNullOrEmpty(input))
            {
                // Splits on both commas and semicolons and parses each piece as JSON lazily, so
                // "1;2,3" read as int yields 1, 2, 3. A bad piece throws only when the result is
                // enumerated.
                var items = input.Split(',',';');
                return items.Select(item =>
                {
                    return JsonConvert.DeserializeObject<T>(item);
                });
            }
            else
            {
                return new List<T>();
            }

        }

        /// <summary>
        /// Declared without override, so it hides the base method for calls made through a base
        /// reference. A key wrapped once in brackets or parentheses is stored unwrapped: "(Rows)"
        /// and "[Rows]" both become "Rows".
        /// </summary>
        public void Result(string key, object value)
        {
            var match = Regex.Match(key, @"^[\[|\(](?<param>[\S]+)[\]|\)]$");
            if (match.Success)
            {
                var param = match.Groups["param"].ToString();
                base.Result(param, value);
            }
            else
            {
                base.Result(key, value);
            }
        }
    }
}
