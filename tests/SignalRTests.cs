/*
 * Connects real SignalR clients to the back end's /logHub and waits for the hub methods the server
 * calls on them. Listener records every call of the listed client methods in a concurrent queue.
 * WaitForAsync polls that queue until a call with matching arguments appears, so a test joins a
 * group, triggers something in the back end and then waits. The tests cover group logging, server,
 * service, heartbeat and queue events, the hub's length limit and its disconnect handling, and a
 * second back end relaying through client mode and a bridge.
 */
using System.Collections.Concurrent;
using JALRINIX.BackgroundService;
using JALRINIX.Station.Jobs;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace JALRINIX.Backend.Tests;

/// <summary>The SignalR log hub over loopback: what the back end sends, the hub's rules, client mode and bridges.</summary>
public class SignalRTests : IClassFixture<BackendFactory>
{
    private readonly BackendFactory _factory;

    public SignalRTests(BackendFactory factory)
    {
        _factory = factory;
        // Starts the real server, because the hub clients connect to its Url over sockets.
        factory.StartServer();
    }

    /// <summary>A hub client that keeps what it receives, by method.</summary>
    private sealed class Listener : IAsyncDisposable
    {
        public HubConnection Connection { get; }
        /// <summary>
        /// Concurrent, because the handlers add to it on the connection's threads while the test
        /// polls it.
        /// </summary>
        public ConcurrentQueue<(string Method, object[] Args)> Received { get; } = new();

        public Listener(string url)
        {
            Connection = new HubConnectionBuilder().WithUrl(url + "/logHub").AddNewtonsoftJsonProtocol().Build();
            // Each method is registered with its argument types, so the Newtonsoft protocol
            // deserializes the arguments to those types and the tests can cast them; for example,
            // a[1] of LoggingAsync is cast to string.
            foreach (var (method, types) in new (string, Type[])[]
            {
                ("LoggingAsync", new[] { typeof(Guid), typeof(string), typeof(LogLevel), typeof(LogContextual), typeof(string) }),
                ("ServerStartedAsync", new[] { typeof(Guid), typeof(ServerInfo) }),
                ("ServerChangedAsync", new[] { typeof(Guid), typeof(ServerInfo) }),
                ("ServiceChangedAsync", new[] { typeof(Guid), typeof(ServiceEventArgs) }),
                ("HeartbeatAsync", new[] { typeof(Guid), typeof(ServiceState), typeof(DateTimeOffset) }),
                ("JobQueuedAsync", new[] { typeof(Guid), typeof(Guid), typeof(string), typeof(string), typeof(string), typeof(Priority) }),
                ("JobDequeuedAsync", new[] { typeof(Guid), typeof(Guid), typeof(string) }),
                ("BridgeDisconnectedAsync", new[] { typeof(Guid), typeof(string) }),
            })
            {
                // The handler only records the call with its arguments; the matching happens
                // later, in WaitForAsync.
                Connection.On(method, types, args => { Received.Enqueue((method, args)); return Task.CompletedTask; });
            }
        }

        /// <summary>
        /// Matches against everything received so far, so a call that arrived before the wait
        /// started still counts.
        /// </summary>
        public Task WaitForAsync(string method, Func<object[], bool> match) =>
            Http.WaitForAsync(() => Task.FromResult(Received.Any(r => r.Method == method && match(r.Args))));

        /// <summary>
        /// Argument 1 of LoggingAsync is the message text, matched as a substring.
        /// </summary>
        public Task WaitForLogAsync(string text) => WaitForAsync("LoggingAsync", a => ((string)a[1]).Contains(text));

        public ValueTask DisposeAsync() => Connection.DisposeAsync();
    }

    private async Task<Listener> ListenAsync(string url)
    {
        var listener = new Listener(url);
        await listener.Connection.StartAsync();
        return listener;
    }

    [Fact]
    public async Task A_client_in_a_group_receives_the_logs_and_the_server_service_heartbeat_and_job_events()
    {
        await using var listener = await ListenAsync(_factory.Url);
        // Joining the group named after the server's id makes the hub log the join back to that
        // group, which confirms the membership before the test relies on it.
        await listener.Connection.InvokeAsync("JoinGroup", _factory.ServerId.ToString());
        await listener.WaitForLogAsync(" joined " + _factory.ServerId);

        var manager = _factory.Services.GetRequiredService<BackgroundServiceManager>();
        _factory.Services.GetRequiredService<ILogManager>().Logging(manager, "to the hub", LogLevel.Information);
        await listener.WaitForLogAsync("to the hub");
        await listener.WaitForAsync("HeartbeatAsync", a => (Guid)a[0] == _factory.ServerId);

        var query = manager.Services.Single(s => s.Description == "Job query");
        // Restarting the Job query service sends its Stopped change and a server change that still
        // lists the service.
        await manager.RestartServicesAsync(default, query.Id);
        await listener.WaitForAsync("ServiceChangedAsync", a => ((ServiceEventArgs)a[1]).ServiceId == query.Id && ((ServiceEventArgs)a[1]).State == ServiceState.Stopped);
        await listener.WaitForAsync("ServerChangedAsync", a => ((ServerInfo)a[1]).Services.Any(s => s.Id == query.Id));

        var typeId = Guid.NewGuid();
        // A queue for a fresh type id. The queued event carries the type id as argument 1, the job
        // id as text as argument 3 and the name as argument 4. The dequeued event carries the job
        // id as argument 2.
        var queue = _factory.Services.GetRequiredService<JobQueuePool<IJobQueue<Job>, Job>>().GetOrCreate(typeId, "Listened");
        var job = new Job { Id = Guid.NewGuid(), Name = "heard", Priority = Priority.Normal };
        queue.Queue(job);
        await listener.WaitForAsync("JobQueuedAsync", a => (Guid)a[1] == typeId && (string)a[3] == job.Id.ToString() && (string)a[4] == "heard");
        await queue.DequeueAsync(default);
        await listener.WaitForAsync("JobDequeuedAsync", a => (Guid)a[1] == typeId && (string)a[2] == job.Id.ToString());
    }

    [Fact]
    public async Task The_hub_cuts_long_messages_leaves_the_groups_of_a_gone_client_and_names_a_gone_bridge()
    {
        await using var listener = await ListenAsync(_factory.Url);
        await listener.Connection.InvokeAsync("JoinGroup", "rules");
        // other is disposed by hand below to cause the disconnect, so it is not bound with await
        // using.
        var other = await ListenAsync(_factory.Url);
        await other.Connection.InvokeAsync("JoinGroup", "rules");

        // 6000 characters come back as the first 5000 followed by "...".
        await other.Connection.InvokeAsync("LoggingAsync", Guid.Empty, new string('x', 6000), LogLevel.Information, LogContextual.Default, null);
        await listener.WaitForAsync("LoggingAsync", a => (string)a[1] == new string('x', 5000) + "...");

        var bridgeId = Guid.NewGuid();
        // The bridge announced on this connection is named again when the connection goes away.
        await other.Connection.InvokeAsync("BridgeConnectedAsync", bridgeId, "bridge-x");
        // Disposing other makes the hub log that it left the rules group and report the bridge it
        // announced as disconnected.
        await other.DisposeAsync();
        await listener.WaitForLogAsync(" left rules");
        await listener.WaitForAsync("BridgeDisconnectedAsync", a => (Guid)a[0] == bridgeId && (string)a[1] == "bridge-x");
    }

    [Fact]
    public async Task A_back_end_in_client_mode_and_a_bridge_relay_the_logs_and_the_health_follows_the_bridge()
    {
        await using var listener = await ListenAsync(_factory.Url);
        var peer = new BackendFactory();
        await using var bridging = new BackendFactory();
        // With its own hub off and ServerEndpoint set to the main factory, the bridging back end
        // sends to the main hub as a client, and it also bridges to peer.
        bridging.Settings["BackgroundService:LogHubSupported"] = "false";
        bridging.Settings["BackgroundService:ServerEndpoint"] = _factory.Url;
        bridging.Settings["BackgroundService:SignalRBridges:0:Id"] = Guid.NewGuid().ToString();
        bridging.Settings["BackgroundService:SignalRBridges:0:Name"] = "peer";
        bridging.Settings["BackgroundService:SignalRBridges:0:Endpoint"] = peer.Url;
        // All settings of bridging are filled in before bridging.Client() is first called.
        peer.StartServer();
        var client = bridging.Client();

        // The main hub hears the bridging back end start, and then hears its logs tagged with its
        // ServerId.
        await listener.WaitForAsync("ServerStartedAsync", a => (Guid)a[0] == bridging.ServerId);
        bridging.Services.GetRequiredService<ILogManager>().Logging(bridging.Services.GetRequiredService<BackgroundServiceManager>(), "from client mode");
        await listener.WaitForAsync("LoggingAsync", a => (string)a[1] == "from client mode" && (Guid)a[0] == bridging.ServerId);

        // While the bridge to peer is up, /health answers Healthy.
        await Http.WaitForAsync(async () => await client.GetStringAsync("/health") == "Healthy");
        // A client of the bridging back end receives a log written on peer, relayed over the
        // bridge.
        await using (var relayed = await ListenAsync(bridging.Url))
        {
            peer.Services.GetRequiredService<ILogManager>().Logging(peer.Services.GetRequiredService<BackgroundServiceManager>(), "from the peer");
            await relayed.WaitForLogAsync("from the peer");
        }

        // Once peer is gone, the health check turns to 503 ServiceUnavailable, following the
        // bridge.
        await peer.DisposeAsync();
        await Http.WaitForAsync(async () => (await client.GetAsync("/health")).StatusCode == System.Net.HttpStatusCode.ServiceUnavailable);
    }
}
