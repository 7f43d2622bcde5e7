/*
 * Reads task options as strings and expands `$(name)` placeholders from the invoking context's
 * options. The pattern accepts word characters, `$` and square brackets inside the parentheses.
 * For example, with context option count=3, "take $(count)" becomes "take 3". The mandatory and
 * optional readers delegate to a dictionary-level GetOptionAsString. GetOptionsAsString applies
 * the same expansion to every option whose key matches a regex.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JALRINIX.Workflow
{
    public static class TaskOptionsExtensions
    {
        private const string ReplacementPattern = @"\$\((?<name>[\$\w\[\]]+)\)";
        public static string GetMandatoryOptionAsString(this ITask task, string option, string replacementParamPattern = ReplacementPattern)
        {
            var value = GetOptionAsString(task, option, null, replacementParamPattern);
            // The default of string is null, so only a missing or null option throws; an empty
            // string is returned as is.
            if (value == default)
                throw new KeyNotFoundException($"[Missing] {option}");
            return value;
        }
        public static string GetOptionAsString(this ITask task, string option, string defaultValue = null, string replacementParamPattern = ReplacementPattern)
        {
            // Task options are searched with the context's options as the reference set, and
            // lookups are logged through the task.
            var value = task.Options.GetOptionAsString(option, task?.Invoker?.InvokeContext?.Options, replacementParamPattern, (s) => task.Logging(s));
            return value ?? defaultValue;
        }
        public static string GetReplacedOption(this ITask task, string value, IDictionary<string, object> referencedOptions, string replacementParamPattern = ReplacementPattern)
        {
            // A null value or an empty pattern disables expansion and returns the input unchanged.
            if (value == null || string.IsNullOrEmpty(replacementParamPattern))
                return value;
            string newValue = value.ToString();
            if (referencedOptions == null)
                return newValue;
            if (newValue.IsReplaceable(replacementParamPattern))
            {
                var matches = Regex.Matches(newValue, replacementParamPattern);
                foreach (Match match in matches)
                {
                    string name = match.Groups["name"].ToString();
                    // The lookup also allows quote characters in placeholder names, which the
                    // outer pattern does not match.
                    string targetValue = referencedOptions.GetOptionAsString(name, @"\$\((?<name>[\$\w\[\]\'\""]+)\)");
                    // Placeholders with no matching option stay in the text verbatim.
                    if (targetValue != default)
                    {
                        // String.Replace swaps every occurrence of the matched text. In
                        // "$(a)-$(a)" both are replaced on the first match, and the second match
                        // then finds nothing left to change.
                        newValue = newValue.Replace(match.Value, targetValue);
                        task.Logging($"Replace input, origin value= {match.Value}, new value= {targetValue}");
                    }
                }
            }
            return newValue;
        }
        public static string GetReplacedOption(this ITask task, string value, string replacementParamPattern = ReplacementPattern)
        {
            return GetReplacedOption(task, value, task?.Invoker?.InvokeContext?.Options, replacementParamPattern);
        }
        public static bool IsReplaceable(this string value, string replacementParamPattern = ReplacementPattern)
        {
            return Regex.IsMatch(value, replacementParamPattern);
        }
        public static IEnumerable<KeyValuePair<string, string>> GetOptionsAsString(this ITask task, string pattern, bool findContextOptions = true)
        {
            // Regex.Match is unanchored, so pattern "url" also selects keys like "baseUrl".
            return task.Options
                .Where(o => Regex.Match(o.Key, pattern).Success)
                .Select(o =>
                {
                    // A null option value becomes an empty string before any expansion.
                    string value = o.Value?.ToString() ?? "";
                    if (findContextOptions)
                    {
                        // Text with a `$(...)` placeholder is expanded. Otherwise a value starting
                        // with "$" is itself treated as an option name and looked up.
                        if (value.IsReplaceable(ReplacementPattern))
                            value = task.GetReplacedOption(value, ReplacementPattern);
                        else if (value.StartsWith("$"))
                            value = task.GetOption<string>(value);
                    }
                    // ToList runs the lookups and their logging at call time, not on later
                    // enumeration.
                    return new KeyValuePair<string, string>(o.Key, value);
                })
                .ToList();
        }
    }
}
