/*
 * Registers options of type T that are bound from a configuration section through JSON and can be
 * written back by WritableOptions. ToJson turns the section tree into a JToken, treating children
 * keyed 0, 1, 2... as an array, and Json.NET then populates the options from it. The change-token
 * source makes the monitor rebuild T whenever configuration reloads. The settings file path is
 * resolved each time an IWritableOptions is created.
 */
using System.IO;
using System.Linq;
using JALRINIX.BackgroundService;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class WritableOptionsExtensions
    {
        /// <summary>
        /// A single permit, so only one writer of the settings file at a time within this process.
        /// </summary>
        internal static readonly System.Threading.SemaphoreSlim SettingsFileLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Binds the options to the section, and lets <see cref="IWritableOptions{T}"/> write them back to the settings
        /// file (the setting "SettingsFile", else appsettings.json, in the current folder). The section is read as JSON,
        /// so that lists stay lists in option dictionaries.
        /// </summary>
        public static IServiceCollection ConfigureWritable<T>(this IServiceCollection services, IConfigurationSection section) where T : class, new()
        {
            services.AddOptions();
            services.AddSingleton<IOptionsChangeTokenSource<T>>(new ConfigurationChangeTokenSource<T>(section));
            // Replace makes lists and nested objects from configuration take the place of the
            // defaults set by T's constructor instead of being appended to them.
            services.Configure<T>(options => JsonConvert.PopulateObject((ToJson(section) ?? new JObject()).ToString(), options,
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }));
            services.AddTransient<IWritableOptions<T>>(provider =>
            {
                var configuration = provider.GetRequiredService<IConfiguration>();
                // A relative name is resolved against the current working directory at the moment
                // the service is created.
                var file = Path.GetFullPath(configuration["SettingsFile"] ?? "appsettings.json");
                return new WritableOptions<T>(provider.GetRequiredService<IOptionsMonitor<T>>(), configuration, section.Path, file);
            });
            return services;
        }

        private static JToken ToJson(IConfigurationSection section)
        {
            var children = section.GetChildren().ToList();
            if (children.Count == 0)
            {
                // A leaf with a null or empty value becomes null, and the object case below drops
                // such properties.
                return string.IsNullOrEmpty(section.Value) ? null : new JValue(section.Value);
            }
            // The children form an array only if their keys are exactly 0, 1, 2... in order; keys
            // 0 and 2 give an object with properties "0" and "2".
            if (children.Select((c, i) => c.Key == i.ToString()).All(isIndex => isIndex))
            {
                return new JArray(children.Select(ToJson));
            }
            return new JObject(children.Select(c => new JProperty(c.Key, ToJson(c))).Where(p => p.Value.Type != JTokenType.Null));
        }
    }
}
