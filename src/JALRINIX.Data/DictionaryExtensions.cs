/*
 * Reads typed values from option dictionaries whose entries may point into a second, referenced
 * dictionary. FindOption resolves a name and follows at most one "$" reference. Lookup tries the
 * name with and without a leading "$", each exactly and then ignoring case. Replace substitutes
 * each regex match whose "name" group is found in the referenced options. AsString and ConvertTo
 * turn the raw object, which may be a Json.NET token, into a string or the requested type.
 * MergeOptions copies entries between dictionaries and matches keys without case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALRINIX
{
    /// <summary>
    /// Options held in dictionaries. A name or a value that starts with "$" is looked up in the referenced
    /// (context) options; "$(name)" inside a string value is replaced by the referenced option "name".
    /// </summary>
    public static class DictionaryExtensions
    {
        public static T GetOption<T>(this IDictionary<string, object> options, string option,
            string replacementParamPattern = null, IDictionary<string, object> referencedOptions = null)
        {
            var value = FindOption(options, option, referencedOptions);
            // Replacement runs only when the resolved value is a .NET string, so a JValue holding
            // text is converted without it.
            if (value is string text && !string.IsNullOrEmpty(replacementParamPattern) && referencedOptions != null)
            {
                value = Replace(text, replacementParamPattern, referencedOptions, null);
            }
            // A failed conversion gives the default of T instead of throwing.
            return ConvertTo<T>(value);
        }

        public static string GetOptionAsString(this IDictionary<string, object> options, string option, string replacementParamPattern)
        {
            // This overload uses the options themselves as the referenced options, so "$"
            // references and replacement patterns resolve within the same dictionary.
            return GetOptionAsString(options, option, options, replacementParamPattern, null);
        }

        public static string GetOptionAsString(this IDictionary<string, object> options, string option,
            IDictionary<string, object> referencedOptions, string replacementParamPattern = null, Action<string> logging = null)
        {
            // Unlike GetOption, the value is made a string first, so JSON tokens and numbers also
            // go through replacement.
            var value = AsString(FindOption(options, option, referencedOptions));
            if (value != null && !string.IsNullOrEmpty(replacementParamPattern) && referencedOptions != null)
            {
                value = Replace(value, replacementParamPattern, referencedOptions, logging);
            }
            return value;
        }

        /// <summary>
        /// Merges the source into the options (or into a copy of them) and returns the result;
        /// with overwrite, a key that both hold takes the value of the source.
        /// </summary>
        public static IDictionary<string, object> MergeOptions(this IDictionary<string, object> options, bool newInstance, bool overwrite,
            IDictionary<string, object> source)
        {
            // A new dictionary ignores case; options changed in place keep their own comparer, but
            // the key search below ignores case either way.
            var target = newInstance || options == null
                ? new Dictionary<string, object>(options ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase)
                : options;
            foreach (var item in source ?? new Dictionary<string, object>())
            {
                // The target's existing spelling of a key is reused; e.g. source "Name" onto
                // target "name" updates "name" instead of adding a second entry to a
                // case-sensitive dictionary.
                var key = target.Keys.FirstOrDefault(k => string.Equals(k, item.Key, StringComparison.OrdinalIgnoreCase)) ?? item.Key;
                if (overwrite || !target.ContainsKey(key))
                {
                    target[key] = item.Value;
                }
            }
            return target;
        }

        private static object FindOption(IDictionary<string, object> options, string option, IDictionary<string, object> referencedOptions)
        {
            if (string.IsNullOrEmpty(option))
            {
                return null;
            }
            // A name such as "$Host" is looked up directly in the referenced options, or in the
            // options when none are given; names starting with "$(" are not treated as references.
            if (option.StartsWith("$") && !option.StartsWith("$("))
            {
                return Lookup(referencedOptions ?? options, option);
            }
            var value = Lookup(options, option);
            // Only one level is followed: if the referenced value itself starts with "$", it is
            // returned as it stands.
            if (value is string text && text.StartsWith("$") && !text.StartsWith("$(") && referencedOptions != null)
            {
                return Lookup(referencedOptions, text);
            }
            return value;
        }

        private static object Lookup(IDictionary<string, object> options, string key)
        {
            if (options == null)
            {
                return null;
            }
            // Key "$Host" tries "$Host" then "Host"; key "Host" tries "Host" then "$Host". Each
            // name is tried exactly, then ignoring case, before the next one.
            var names = key.StartsWith("$") ? new[] { key, key.Substring(1) } : new[] { key, "$" + key };
            foreach (var name in names)
            {
                if (options.TryGetValue(name, out var value))
                {
                    return value;
                }
                var found = options.FirstOrDefault(o => string.Equals(o.Key, name, StringComparison.OrdinalIgnoreCase));
                // A default KeyValuePair has a null key, which is what marks no match here.
                if (found.Key != null)
                {
                    return found.Value;
                }
            }
            return null;
        }

        private static string Replace(string value, string pattern, IDictionary<string, object> referencedOptions, Action<string> logging)
        {
            // The caller's pattern needs a capture group called "name" holding the key; e.g. with
            // (?<name>\w+) inside "$(...)", Host=a and Port=80, "$(Host):$(Port)" becomes "a:80".
            // Placeholders whose key is not found stay as they are.
            foreach (Match m in Regex.Matches(value, pattern))
            {
                var target = AsString(Lookup(referencedOptions, m.Groups["name"].Value));
                if (target != null)
                {
                    // string.Replace changes every occurrence of the matched text, so a
                    // placeholder that is repeated is fully handled by its first match.
                    value = value.Replace(m.Value, target);
                    logging?.Invoke($"Replace option, origin value= {m.Value}, new value= {target}");
                }
            }
            return value;
        }

        private static string AsString(object value)
        {
            switch (value)
            {
                case null: return null;
                case string text: return text;
                case JValue jValue: return jValue.Value?.ToString();
                // Objects and arrays become compact JSON.
                case JToken token: return token.ToString(Formatting.None);
                // Enums, numbers, booleans and other value types are written with the invariant
                // culture, so 1.5 stays "1.5" in every locale.
                case Enum or ValueType: return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                default: return JsonConvert.SerializeObject(value);
            }
        }

        private static T ConvertTo<T>(object value)
        {
            if (value == null)
            {
                return default;
            }
            // A value that is already assignable to T is returned unchanged.
            if (value is T typed)
            {
                return typed;
            }
            // Nullable targets such as int? are converted to their underlying type.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                // Json.NET tokens convert themselves, which covers nested objects and arrays.
                if (value is JToken token)
                {
                    return token.ToObject<T>();
                }
                if (type.IsEnum)
                {
                    // Enum names match without case, and numbers go through Int64; e.g. "done" and
                    // 3 both give ActivityState.Done.
                    return (T)(value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, Convert.ToInt64(value)));
                }
                if (type == typeof(string))
                {
                    return (T)(object)AsString(value);
                }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                {
                    // E.g. the string "42" to int, or a long to int; the invariant culture makes
                    // "1.5" parse the same in every locale.
                    return (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
                }
                // Guid is not IConvertible, so it is parsed from its text here.
                if (type == typeof(Guid))
                {
                    return (T)(object)Guid.Parse(value.ToString());
                }
                // Strings are parsed as JSON; any other value goes through a JToken.
                return value is string json ? JsonConvert.DeserializeObject<T>(json) : JToken.FromObject(value).ToObject<T>();
            }
            catch (Exception)
            {
                // Any conversion error gives the default of T, e.g. 0 for int, so a bad value
                // cannot be told apart from a missing one.
                return default;
            }
        }
    }
}
