/*
 * Names an assembly and its version. Of prefers the informational-version attribute and falls back
 * to the assembly version; it leaves both values null when given a null assembly.
 */
using System.Reflection;

namespace JALRINIX.BackgroundService
{
    public class VersionInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }

        public static VersionInfo Of(Assembly assembly)
        {
            return new VersionInfo
            {
                Name = assembly?.GetName().Name,
                Version = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? assembly?.GetName().Version?.ToString()
            };
        }
    }
}
