/*
 * A string-keyed dictionary of option values. Only the parameterless constructor makes key lookup
 * case-insensitive. The other constructors pass their arguments straight to the matching
 * Dictionary constructor.
 */
using JALRINIX.Station.ComponentModel;
using System;
using System.Collections.Generic;

namespace JALRINIX.Workflow
{
    public class OptionCollection : Dictionary<string, object>
    {
        /// <summary>
        /// With this constructor, "Path" and "path" name the same entry.
        /// </summary>
        public OptionCollection()
            : base(StringComparer.OrdinalIgnoreCase)
        {

        }
        /// <summary>
        /// This uses the default string comparer, so keys are case-sensitive here, unlike with the
        /// parameterless constructor.
        /// </summary>
        public OptionCollection(int capacity)
            : base(capacity)
        {

        }
        public OptionCollection(IEqualityComparer<string> comparer)
            : base(comparer)
        {

        }
        /// <summary>
        /// This copies the entries with the default, case-sensitive comparer, and does not take the
        /// source's comparer. A source holding "a" and "A" copies both, but the same keys would
        /// clash with an ignore-case comparer.
        /// </summary>
        public OptionCollection(IDictionary<string, object> dictionary)
            : base(dictionary) { }
        public OptionCollection(int capacity, IEqualityComparer<string> comparer) : base(capacity, comparer)
        {

        }
        public OptionCollection(IDictionary<string, object> dictionary, IEqualityComparer<string> comparer) : base(dictionary, comparer)
        { }
        protected OptionCollection
        (System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context
        )
            : base(info, context)
        {
         }
    }
}
