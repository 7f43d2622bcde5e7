using System;
using System.Collections.Generic;

namespace JALRINIX.Station.Sync.Api
{
    public class SyncApiOptions
    {
        /// <summary>No update or create through the APIs.</summary>
        public bool Readonly { get; set; }

        /// <summary>The job template of each "table#target" (lower case).</summary>
        public Dictionary<string, Guid> SyncJobTemplates { get; set; } = new Dictionary<string, Guid>();

        /// <summary>The query options of a "table#target" or of a table; <see cref="DefaultQueryOptions"/> for the others.</summary>
        public Dictionary<string, SyncQueryOptions> QueryOptions { get; set; } = new Dictionary<string, SyncQueryOptions>();

        public SyncQueryOptions DefaultQueryOptions { get; set; } = new SyncQueryOptions();

        /// <summary>
        /// The lookup ignores case, and the "table#target" key wins over the table key. Example:
        /// for table "Channel" and target "Web", a "channel#web" entry is used before a "Channel"
        /// entry. With neither present, the defaults apply.
        /// </summary>
        public SyncQueryOptions GetQueryOptions(string table, string target)
        {
            foreach (var key in new[] { $"{table}#{target}", table })
            {
                foreach (var options in QueryOptions)
                {
                    if (string.Equals(options.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return options.Value;
                    }
                }
            }
            return DefaultQueryOptions;
        }
    }
}
