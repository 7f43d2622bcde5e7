/*
 * Describes one named task parameter: its value with a fallback default, its declared type and
 * form metadata. The typed Value can be set directly or through StringValue, which parses text
 * into ValueType. ValueTypeName lets the type itself be set from a string.
 */
using JALRINIX.Station.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JALRINIX.Workflow
{
    public class Param
    {
        public string Name { get; set; }
        private object _value { get; set; }
        /// <summary>
        /// The getter returns DefaultValue only while Value has never been assigned. After an
        /// explicit `Value = null` it returns null, not the default.
        /// </summary>
        public object Value
        {
            get => _value == null && !_valued ? DefaultValue : _value;
            set
            {
                _value = value;
                _valued = true;
            }
        }
        public object DefaultValue { get; set; }
        /// <summary>
        /// Records that Value was assigned at least once, so an explicit null can be told apart
        /// from "not set".
        /// </summary>
        private bool _valued { get; set; }
        public bool Inherited { get; set; }

        public bool Required { get; set; }

        public string Description { get; set; }
        public string StringValue
        {
            // Produces text through ToString on whatever Value currently yields, including
            // DefaultValue when unset.
            get => Value?.ToString();
            set
            {
                // A null string counts as an explicit assignment, so the default no longer shows
                // through.
                if (value == null)
                {
                    Value = null;
                    return;
                }
                if (ValueType == null)
                    throw new Exception("ValueType is null");
                // Tries three parsers in order. First Convert.ChangeType, which covers primitives
                // like "42" to int. Then a case-insensitive Enum.Parse for enum types, so
                // "succeeded" becomes TaskState.Succeeded. Last, JSON, so "[1,2]" becomes an
                // int[]. Any final failure becomes a single generic exception.
                try
                {
                    Value = Convert.ChangeType(value, ValueType);
                }
                catch(Exception)
                {
                    try
                    {
                        if (typeof(Enum).IsAssignableFrom(ValueType))
                        {
                            Value = Enum.Parse(ValueType, value, true);
                        }
                        else
                        {
                            Value = JsonConvert.DeserializeObject(value, ValueType);
                        }
                    }
                    catch(Exception)
                    {
                        throw new Exception($"Cannot convert value \"{value}\" to type {ValueTypeName}");
                    }
                }
            }
        }
        public Type ValueType { get; set; } = typeof(string);
        public string ValueTypeName
        {
            get => ValueType?.FullName;
            set
            {
                // Type.GetType resolves a bare full name only for types in the calling assembly or
                // the core library. Other types need an assembly-qualified name. ValueType is
                // assigned before the check, so a failed lookup leaves it null.
                ValueType = Type.GetType(value);
                if (ValueType == null) throw new Exception($"Type {value} not found");
            }
        }
        public FormInputType InputType { get; set; }
        public IEnumerable<ValueOption> ValueOptions { get; set; }
    }
}
