/*
 * Snapshot of a host and its services, sent with server-started and server-changed events;
 * Services starts empty, not null.
 */
using System;
using System.Collections.Generic;

namespace JALRINIX.BackgroundService
{
    public class ServerInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ServiceState State { get; set; }
        public DateTimeOffset? StartedTime { get; set; }
        public VersionInfo VersionInfo { get; set; }
        public List<ServiceInfo> Services { get; set; } = new List<ServiceInfo>();
    }
}
