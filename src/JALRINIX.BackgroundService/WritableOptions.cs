/*
 * Applies a caller's changes to the current options and writes them into their section of a JSON
 * settings file, then reloads configuration so the options monitor sees the new values. Every
 * option type shares one static semaphore because they all write the same file, and the whole
 * read, modify and write of the file happens under it. The section path uses configuration syntax,
 * so "A:B" is written to root["A"]["B"].
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Options of a configuration section that are changed by writing them back to the settings file.
    /// </summary>
    public class WritableOptions<T> : IWritableOptions<T> where T : class, new()
    {
        // One lock for all option types, which write the same settings file.
        private static SemaphoreSlim FileLock => WritableOptionsExtensions.SettingsFileLock;
        private readonly IOptionsMonitor<T> _options;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Configuration path of the section, with ':' between levels, as split in
        /// UpdateOptionsAsync.
        /// </summary>
        private readonly string _section;
        private readonly string _file;

        public WritableOptions(IOptionsMonitor<T> options, IConfiguration configuration, string section, string file)
        {
            _options = options;
            _configuration = configuration;
            _section = section;
            _file = file;
        }

        public T Value => _options.CurrentValue;

        public T Get(string name) => _options.Get(name);

        public async Task<OperationResult> UpdateOptionsAsync(Action<T> applyChanges)
        {
            await FileLock.WaitAsync();
            try
            {
                // A missing file starts as an empty object; keys outside the section are kept,
                // because only the section's own properties are overwritten below.
                var root = File.Exists(_file) ? JObject.Parse(await File.ReadAllTextAsync(_file)) : new JObject();
                var value = Value;
                // The changes are made on the monitor's current value, and all of its serialized
                // properties are then written, not only the changed ones.
                applyChanges(value);

                var parent = root;
                var names = _section.Split(':');
                for (var i = 0; i < names.Length - 1; i++)
                {
                    // Each level that is missing or is not an object is replaced by an empty
                    // object; e.g. section "Jobs:Options" with a file of {"Jobs": 5} ends up as
                    // {"Jobs": {"Options": {...}}}.
                    parent = parent[names[i]] as JObject ?? (JObject)(parent[names[i]] = new JObject());
                }
                var section = parent[names[names.Length - 1]] as JObject ?? (JObject)(parent[names[names.Length - 1]] = new JObject());
                // Properties already in the section that the options type does not serialize are
                // left in place.
                foreach (var property in JObject.FromObject(value).Properties())
                {
                    section[property.Name] = property.Value;
                }
                await File.WriteAllTextAsync(_file, root.ToString(Formatting.Indented));
                (_configuration as IConfigurationRoot)?.Reload();
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                // Any failure is returned rather than thrown, including malformed JSON in the file
                // or an exception from applyChanges.
                return OperationResult.Failed(ex);
            }
            finally
            {
                // Released in finally, so a failure cannot leave later writers waiting on the
                // lock.
                FileLock.Release();
            }
        }
    }
}
