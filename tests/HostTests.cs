/*
 * Tests that drive one in-process backend host over HTTP, using the Http helpers, and check the
 * background-service control API, the per-template job queues, the diagnostics endpoints,
 * self-registration in the service store and the log writers. HostFactory adds a third configured
 * service bound to a fresh template id. WaitForStateAsync polls ServerState until a named service
 * reports a wanted state, so tests that need a running service wait for it rather than assume it.
 * All tests share one host through the class fixture. Stopped services, queued jobs and rewritten
 * settings left by one test are therefore seen by the others.
 */
using System.Globalization;
using System.Net;
using JALRINIX.BackgroundService;
using JALRINIX.Station.Jobs;
using JALRINIX.Station.Jobs.Stores;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALRINIX.Backend.Tests;

/// <summary>The host with a service of its own for a job template, so that it takes jobs of that template.</summary>
public class HostFactory : BackendFactory
{
    /// <summary>
    /// Created once per factory, so every test in the class sees the same id. It is used both to
    /// bind the configured service and as the key of the queue that the queue test creates in the
    /// pool.
    /// </summary>
    public Guid TemplateId { get; } = Guid.NewGuid();

    public HostFactory()
    {
        // Index 2 places this entry after those at 0 and 1, which lines up with the three
        // descriptions the first test expects in that order.
        Settings["BackgroundService:File:Services:2:Name"] = "Template service";
        Settings["BackgroundService:File:Services:2:TypeFullName"] = "JALRINIX.BackgroundService.Server.JobQueryService";
        Settings["BackgroundService:File:Services:2:TemplateId"] = TemplateId.ToString();
        // The test that uses this service waits until it reports Running instead of relying on
        // this startup setting.
        Settings["BackgroundService:File:Services:2:Options:Scheduled:StartupType"] = "Delayed";
        Settings["BackgroundService:File:Services:2:Options:Scheduled:StartupDelay"] = "01:00:00";
    }
}

/// <summary>The background-service host over HTTP: control API, queues, diagnostics, registration and logs.</summary>
public class HostTests : IClassFixture<HostFactory>
{
    /// <summary>
    /// Kept so tests can reach the server id, the TemplateId, the settings folder and the host's
    /// service provider.
    /// </summary>
    private readonly HostFactory _factory;
    /// <summary>
    /// Built by factory.Client(), which also starts the server, so the host is up before any test
    /// sends a request.
    /// </summary>
    private readonly HttpClient _client;

    public HostTests(HostFactory factory)
    {
        _factory = factory;
        _client = factory.Client();
    }

    /// <summary>
    /// Reads the whole server state on each call and picks the service by its name. Single throws
    /// when no service or more than one service has that name.
    /// </summary>
    private async Task<JToken> ServiceAsync(string name) =>
        (await _client.GetJsonAsync("/BgService/Api/ServerState"))["services"].Single(s => (string)s["name"] == name);

    /// <summary>
    /// State is compared as int because the JSON carries the enum's number. Polling goes through
    /// Http.WaitForAsync, so it retries every 100 ms and gives up with a TimeoutException after 20
    /// s.
    /// </summary>
    private Task WaitForStateAsync(string name, ServiceState state) =>
        Http.WaitForAsync(async () => (int)(await ServiceAsync(name))["state"] == (int)state);

    [Fact]
    public async Task The_server_and_chosen_services_are_stopped_started_and_restarted()
    {
        var server = await _client.GetJsonAsync("/BgService/Api/ServerState");
        Assert.Equal(_factory.ServerId, (Guid)server["id"]);
        // Lists descriptions, not names, in the order the host reports them: the two entries at
        // indexes 0 and 1 first, then the one added by HostFactory.
        Assert.Equal(new[] { "Job query", "Job distributor", "Template service" }, server["services"].Select(s => (string)s["description"]));
        // The service may still be starting when the test begins, and a stop request must hit a
        // running service, so the test waits first.
        await WaitForStateAsync("Job query", ServiceState.Running);
        var query = (string)(await ServiceAsync("Job query"))["id"];

        // RequestStop only stops new work from being taken. The service stops after its current
        // job, which is why the state is polled afterwards instead of being read at once.
        Assert.Equal("Service(s) stoped accepting new jobs, but it will actually stop after the job is done.",
            (string)(await _client.PostJsonAsync($"/BgService/Api/RequestStop?serviceIds={query}"))["message"]);
        await WaitForStateAsync("Job query", ServiceState.Stopped);
        // Each call passes serviceIds and touches only the job query service. Every message text
        // is compared word for word, so changing the server's wording breaks these assertions.
        Assert.Equal("Service(s) started", (string)(await _client.PostJsonAsync($"/BgService/Api/Start?serviceIds={query}"))["message"]);
        Assert.Equal("Service(s) restarted", (string)(await _client.PostJsonAsync($"/BgService/Api/RequestRestart?serviceIds={query}"))["message"]);
        Assert.Equal("Service(s) stoped", (string)(await _client.PostJsonAsync($"/BgService/Api/Stop?serviceIds={query}"))["message"]);
        Assert.Equal("Service(s) restarted", (string)(await _client.PostJsonAsync($"/BgService/Api/Restart?serviceIds={query}"))["message"]);
        // This route carries the server id twice in its path and takes GET requests, unlike the
        // POST control API above.
        var middleware = $"/bgservice/api/{_factory.ServerId}/{_factory.ServerId}";
        Assert.Equal("Service(s) stoped", (string)(await _client.GetJsonAsync($"{middleware}/stop?serviceIds={query}"))["message"]);
        // The start call on this route has no serviceIds and answers with the server-level
        // message.
        Assert.Equal("Server started", (string)(await _client.GetJsonAsync($"{middleware}/start"))["message"]);

        // Without serviceIds the calls act on the whole server, and the messages say "Service" in
        // the singular.
        Assert.Equal("Service Stopped", (string)(await _client.PostJsonAsync("/BgService/Api/Stop"))["message"]);
        // After the server-wide stop, every service that ServerServices lists must report Stopped.
        Assert.All((await _client.GetJsonAsync("/BgService/Api/ServerServices"))["services"], s => Assert.Equal((int)ServiceState.Stopped, (int)s["state"]));
        Assert.Equal("Service started", (string)(await _client.PostJsonAsync("/BgService/Api/Start"))["message"]);
        Assert.Equal("Service restarted", (string)(await _client.PostJsonAsync("/BgService/Api/Restart"))["message"]);
        // The lowercase path must reach the same action. The final Restart must leave the server
        // Running so that later tests in the shared host still find it up.
        Assert.Equal((int)ServiceState.Running, (int)(await _client.GetJsonAsync("/bgservice/api/serverstate"))["state"]);
    }

    [Fact]
    public async Task Jobs_are_put_into_the_queue_of_their_template_and_moved_in_it()
    {
        // The pool is resolved from the host's root provider. GetOrCreate makes sure a queue keyed
        // by TemplateId exists before any job is put through the API.
        var pool = _factory.Services.GetRequiredService<JobQueuePool<IJobQueue<Job>, Job>>();
        var queue = pool.GetOrCreate(_factory.TemplateId, "Template queue");
        await WaitForStateAsync("Template service", ServiceState.Running);
        // For this template's idle service, Ready reports 100 in data.
        Assert.Equal(100, (double)(await _client.GetJsonAsync($"/BgService/Api/Ready?templateId={_factory.TemplateId}"))["data"]);

        var ids = Enumerable.Range(0, 3).Select(_ => Guid.NewGuid()).ToArray();
        // Zip pairs each id with a priority, and the priority string is also used as the job name.
        foreach (var (id, priority) in ids.Zip(new[] { "Default", "Normal", "Default" }))
        {
            var put = await _client.PostJsonAsync($"/BgService/Api/{id}/PutJob?templateId={_factory.TemplateId}&name={priority}&priority={priority}");
            Assert.True((bool)put["succeeded"], (string)put["message"]);
        }
        Guid[] Queued() => queue.GetJobs().Select(j => j.Id).ToArray();
        // ids[1] has Normal priority, so it goes ahead of the two Default jobs. Those keep their
        // arrival order, which gives [1, 0, 2].
        Assert.Equal(new[] { ids[1], ids[0], ids[2] }, Queued());
        var listed = (await _client.GetJsonAsync("/BgService/Api/GetQueue"))["data"];
        // GetQueue lists the jobs of every queue. Filtering by jobTypeId equal to the template id
        // picks this queue, and its first entry is the head.
        Assert.Equal(ids[1], (Guid)listed.First(j => (Guid)j["jobTypeId"] == _factory.TemplateId)["id"]);

        // Moving ids[2] up swaps it with the job before it: [1, 0, 2] becomes [1, 2, 0].
        Assert.True((bool)(await _client.PostJsonAsync($"/BgService/Api/MoveJobUp?id={ids[2]}&typeId={_factory.TemplateId}"))["succeeded"]);
        Assert.Equal(new[] { ids[1], ids[2], ids[0] }, Queued());
        // [1, 2, 0] becomes [0, 1, 2], though only the head is checked.
        Assert.True((bool)(await _client.PostJsonAsync($"/BgService/Api/MoveJobToTop?id={ids[0]}&typeId={_factory.TemplateId}"))["succeeded"]);
        Assert.Equal(ids[0], Queued()[0]);
        // Moving ids[2] to index 1 of [0, 1, 2] gives [0, 2, 1].
        Assert.True((bool)(await _client.PostJsonAsync($"/BgService/Api/MoveJobTo?id={ids[2]}&index=1&typeId={_factory.TemplateId}"))["succeeded"]);
        Assert.Equal(new[] { ids[0], ids[2], ids[1] }, Queued());
        var low = Guid.NewGuid();
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "low", ["description"] = "from the form" });
        // This put goes through the lowercase route that carries the server id. The name and
        // description come from the form body, not from the query string.
        Assert.Contains("Job queued", await (await _client.PostAsync($"/bgservice/api/{_factory.ServerId}/{low}/putjob?templateId={_factory.TemplateId}&priority=Default", form)).Content.ReadAsStringAsync());
        Assert.Equal(("low", "from the form"), queue.GetJobs().Where(j => j.Id == low).Select(j => (j.Name, j.Description)).Single());
        // The form-posted job was appended to give [0, 2, 1, low]. Moving ids[0] to index 3, the
        // last place, gives [2, 1, low, 0].
        Assert.True((bool)(await _client.PostJsonAsync($"/BgService/Api/MoveJobTo?id={ids[0]}&index=3&typeId={_factory.TemplateId}"))["succeeded"]);
        Assert.Equal(new[] { ids[2], ids[1], low, ids[0] }, Queued());
        // An id that is not in the queue fails. Index 4 equals the count of 4 and is past the end,
        // so it fails too.
        Assert.False((bool)(await _client.PostJsonAsync($"/BgService/Api/MoveJobUp?id={Guid.NewGuid()}&typeId={_factory.TemplateId}"))["succeeded"]);
        Assert.False((bool)(await _client.PostJsonAsync($"/BgService/Api/MoveJobTo?id={ids[1]}&index=4&typeId={_factory.TemplateId}"))["succeeded"]);
    }

    [Fact]
    public async Task Put_job_is_refused_without_an_idle_service_a_free_place_or_the_priority_the_queue_asks()
    {
        // The pool is the same singleton as above, so this queue is added alongside the shared
        // template queue.
        var pool = _factory.Services.GetRequiredService<JobQueuePool<IJobQueue<Job>, Job>>();
        var other = Guid.NewGuid();
        pool.GetOrCreate(other, "No service");
        // The template id here has no queue in the pool at all.
        Assert.Equal("Not supported yet.", (string)(await _client.PostJsonAsync($"/BgService/Api/{Guid.NewGuid()}/PutJob?templateId={Guid.NewGuid()}"))["message"]);
        // This template has a queue but no service, so the put is refused with a different message
        // than for an unknown template.
        Assert.StartsWith("Service is busying or not handle job template", (string)(await _client.PostJsonAsync($"/BgService/Api/{Guid.NewGuid()}/PutJob?templateId={other}"))["message"]);
        Assert.False((bool)(await _client.GetJsonAsync($"/BgService/Api/Ready?templateId={other}"))["succeeded"]);

        // The queue object is made directly, outside the host. Its Priority of Normal makes it
        // refuse a Default job by throwing a plain Exception.
        var queue = new PrioritizedJobQueue<Job> { Priority = Priority.Normal };
        Assert.Throws<Exception>(() => queue.Queue(new Job { Id = Guid.NewGuid(), Priority = Priority.Default }));
        // With a size of 2, two Normal jobs fit. The third throws "Queue is full" and leaves the
        // count at 2.
        queue.SetSize(2);
        queue.Queue(new Job { Id = Guid.NewGuid(), Priority = Priority.Normal });
        queue.Queue(new Job { Id = Guid.NewGuid(), Priority = Priority.Normal });
        Assert.True(queue.IsFull);
        Assert.Contains("Queue is full", Assert.Throws<Exception>(() => queue.Queue(new Job { Id = Guid.NewGuid(), Priority = Priority.Normal })).Message);
        Assert.Equal(2, queue.Count);
        // Dequeuing with the default token returns the job at the head and lowers the count to 1.
        var first = await queue.DequeueAsync(default);
        Assert.Equal(1, queue.Count);
        Assert.NotNull(first);

        var events = new JobEventQueue<Job>();
        // The loop fills the event queue to its own Size, so the test does not depend on what that
        // size is.
        for (var i = 0; i < events.Size; i++) events.Queue(new Job { Id = Guid.NewGuid() });
        Assert.True(events.IsFull);
        Assert.Contains("Queue is full", Assert.Throws<Exception>(() => events.Queue(new Job { Id = Guid.NewGuid() })).Message);
    }

    [Fact]
    public async Task Diagnostics_version_and_environment_options_are_served()
    {
        // Two diagnostics routes are checked: the root one and the one under /bgservice/api.
        Assert.True((long)(await _client.GetJsonAsync("/diagnostics"))["workingSet"] > 0);
        Assert.NotNull((await _client.GetJsonAsync("/collect"))["lastCollected"]);
        // The host runs inside the test process, so the reported ProcessId matches
        // Environment.ProcessId.
        Assert.Equal(Environment.ProcessId, (int)(await _client.GetJsonAsync("/bgservice/api/diagnostics"))["ProcessId"]);
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/bgservice/api/collect")).StatusCode);
        Assert.Equal("JALRINIX.Backend", (string)(await _client.GetJsonAsync("/version"))["name"]);
        // The Test action returns the options dictionary bound from the query key options[a].
        Assert.Equal("b", (string)(await _client.GetJsonAsync("/BgService/Api/Test?options[a]=b"))["a"]);

        // The anonymous object is serialized as JSON, so Region reaches the server with that exact
        // name.
        var updated = await _client.PostJsonAsync("/BgService/Api/UpdateEnvironmentOptions", new { Region = "north" });
        Assert.True((bool)updated["succeeded"], (string)updated["message"]);
        // The update is written into settings.json in the factory's folder under
        // BackgroundService:EnvironmentOptions. VersionInfo must not be written alongside it.
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(_factory.Folder, "settings.json")));
        Assert.Equal("north", (string)saved["BackgroundService"]["EnvironmentOptions"]["Region"]);
        Assert.Null(saved["BackgroundService"]["VersionInfo"]);
        // The options monitor picks up the file change after the request returns, so the new value
        // is polled for.
        await Http.WaitForAsync(async () =>
            _factory.Services.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<BackgroundServiceOptions>>().CurrentValue.EnvironmentOptions.GetOption<string>("Region") == "north");
    }

    [Fact]
    public async Task The_host_registers_itself_reports_its_events_and_is_online()
    {
        // The store is resolved from a scope that is disposed at the end of the test.
        using var scope = _factory.Scope();
        var store = scope.ServiceProvider.GetRequiredService<IServiceStore>();
        // The host registers itself some time after startup, so the test waits until its row
        // exists and LastOnline is set.
        await Http.WaitForAsync(async () => (await store.ReadByIdAsync(_factory.ServerId))?.LastOnline != null);
        Assert.True((await store.ReadByIdAsync(_factory.ServerId)).IsAvailable);
        Assert.Equal("Back end", (await store.ReadByIdAsync(_factory.ServerId)).Name);
        // The event log must hold a Running event with the job query service as its display name.
        await Http.WaitForAsync(async () => await store.QueryEvents(_factory.ServerId).AnyAsync(e => e.EventName == "Running" && e.DisplayName == "Job query"));
    }

    [Fact]
    public async Task Log_lines_are_written_to_the_console_and_to_files_by_sender()
    {
        // TextWriter.Synchronized guards the writer, because log lines may be written from other
        // threads. The previous writer is restored in finally, even when the wait times out, so
        // output from later tests is not captured here.
        var console = new StringWriter();
        var before = Console.Out;
        Console.SetOut(TextWriter.Synchronized(console));
        try
        {
            var manager = _factory.Services.GetRequiredService<BackgroundServiceManager>();
            _factory.Services.GetRequiredService<ILogManager>().Logging(manager, "a line for the files", Microsoft.Extensions.Logging.LogLevel.Warning);
            // On the console, a line carries its level and the sender's name in brackets before
            // the text.
            await Http.WaitForAsync(() => Task.FromResult(console.ToString().Contains("[Warning] [Back end] a line for the files")));
        }
        finally
        {
            Console.SetOut(before);
        }
        // The current culture is switched to a clone of the invariant culture with "." as its date
        // separator, only for the flush, and then restored. The files must still land in the
        // underscore-named folders that the path below expects.
        var (culture, dotted) = (CultureInfo.CurrentCulture, (CultureInfo)CultureInfo.InvariantCulture.Clone());
        dotted.DateTimeFormat.DateSeparator = ".";
        CultureInfo.CurrentCulture = dotted;
        await _factory.Services.GetRequiredService<FileLogger>().FlushAsync();
        CultureInfo.CurrentCulture = culture;
        // The layout is logs/<sender name>/yyyy_MM/yyyy_MM_dd/log.txt, built from local time.
        var file = Path.Combine(_factory.Folder, "logs", "Back end", DateTime.Now.ToString("yyyy_MM"), DateTime.Now.ToString("yyyy_MM_dd"), "log.txt");
        // In the file the sender's name is already in the folder path, so the line holds only the
        // level and the text.
        await Http.WaitForAsync(() => Task.FromResult(File.Exists(file) && File.ReadAllText(file).Contains("[Warning] a line for the files")));

        var fileLogger = _factory.Services.GetRequiredService<FileLogger>();
        // The file logger is the host's singleton. Disposing it right after LoggingAsync must
        // still get the line into the file before the file is read.
        await fileLogger.LoggingAsync(_factory.Services.GetRequiredService<BackgroundServiceManager>(), "a line at shutdown", Microsoft.Extensions.Logging.LogLevel.Warning);
        fileLogger.Dispose();
        Assert.Contains("[Warning] a line at shutdown", File.ReadAllText(file));
    }
}
