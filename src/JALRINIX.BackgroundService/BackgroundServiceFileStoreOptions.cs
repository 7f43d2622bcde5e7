using System.Collections.Generic;
using JALRINIX.Station.Jobs.Models;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// The services that a host runs, as its settings hold them, and how it registers them with the server.
    /// </summary>
    public class BackgroundServiceFileStoreOptions
    {
        /// <summary>
        /// Each entry needs a TypeFullName that matches a registered service type, or the manager
        /// skips it with a warning.
        /// </summary>
        public List<ServiceModel> Services { get; set; } = new List<ServiceModel>();

        /// <summary>Register with the server by ServiceRegistering (rather than asking ServiceInfo).</summary>
        public bool RegV2Supported { get; set; } = true;

        /// <summary>Take the services from the templates registered on the server (rather than from these settings).</summary>
        public bool RegV2Templates { get; set; }
    }
}
