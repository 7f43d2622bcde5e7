using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Settings of the background-service host.
    /// </summary>
    public class BackgroundServiceOptions
    {
        public Guid ServiceId { get; set; }
        public string ServiceName { get; set; }

        /// <summary>Where this host is reached by the server.</summary>
        public string SelfEndpoint { get; set; }

        /// <summary>Where the server (the job manager) is reached.</summary>
        public string ServerEndpoint { get; set; }

        public bool LogHubSupported { get; set; }
        public bool GCEvenstSupported { get; set; }
        /// <summary>
        /// A heartbeat is sent every 30 seconds unless the settings say otherwise.
        /// </summary>
        public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Starts empty rather than null when the settings omit it.
        /// </summary>
        public List<SignalRBridgeOptions> SignalRBridges { get; set; } = new List<SignalRBridgeOptions>();
        /// <summary>The running build's, never read from nor written to the settings file.</summary>
        [JsonIgnore]
        public VersionInfo VersionInfo { get; set; } = VersionInfo.Of(typeof(BackgroundServiceOptions).Assembly);
        /// <summary>
        /// Changed at run time through UpdateEnvironmentOptionsAsync on the API.
        /// </summary>
        public Dictionary<string, object> EnvironmentOptions { get; set; } = new Dictionary<string, object>();
    }
}
