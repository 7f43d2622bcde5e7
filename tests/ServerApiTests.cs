/*
 * Drives the job-manager endpoints under /BgService/ServerApi against a shared back-end fixture.
 * Templates and jobs are seeded straight into the stores through short-lived scopes, and the
 * results are checked by reading the stores again. The first two tests call the endpoints by hand.
 * The third starts a real worker host that registers itself with the back end for one template, so
 * the back end hands a job to it. Once the worker is gone, an untaken job is put back to New with
 * a retry delay. The worker must be listed for its template before that job is added.
 */
using System.Net;
using JALRINIX.BackgroundService;
using JALRINIX.Station.Jobs;
using JALRINIX.Station.Jobs.Models;
using JALRINIX.Station.Jobs.Stores;
using JALRINIX.Worker;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALRINIX.Backend.Tests;

/// <summary>The stand-in worker, served on a loopback port, registered with the back end for one job template.</summary>
public class WorkerFactory : WebApplicationFactory<WorkerProgram>
{
    private readonly BackendFactory _backend;
    /// <summary>
    /// Fixed per instance, so the test can compare it with the ServiceId the back end stores on the
    /// finished job.
    /// </summary>
    public Guid ServiceId { get; } = Guid.NewGuid();
    public Guid TemplateId { get; }
    /// <summary>
    /// Taken once, so Kestrel listens on the same port that SelfEndpoint advertises to the back
    /// end.
    /// </summary>
    public int Port { get; } = BackendFactory.FreePort();

    public WorkerFactory(BackendFactory backend, Guid templateId)
    {
        _backend = backend;
        TemplateId = templateId;
        // Serves the worker on a real loopback socket instead of the in-memory test server,
        // because the back end calls the worker over HTTP at its SelfEndpoint.
        UseKestrel(options => options.Listen(IPAddress.Loopback, Port));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("BackgroundService:ServiceId", ServiceId.ToString());
        builder.UseSetting("BackgroundService:ServiceName", "Test worker");
        builder.UseSetting("BackgroundService:SelfEndpoint", $"http://127.0.0.1:{Port}");
        builder.UseSetting("BackgroundService:ServerEndpoint", _backend.Url);
        // A single service entry, at index 0, ties the worker to the one template the test
        // creates.
        builder.UseSetting("BackgroundService:File:Services:0:TemplateId", TemplateId.ToString());
    }
}

/// <summary>The job-manager server API, and a job distributed to a worker from end to end.</summary>
public class ServerApiTests : IClassFixture<BackendFactory>
{
    private readonly BackendFactory _factory;
    private readonly HttpClient _client;

    public ServerApiTests(BackendFactory factory)
    {
        _factory = factory;
        _client = factory.Client();
    }

    /// <summary>
    /// Writes the job through IJobStore and bypasses the API. The empty JSON object in Parameters
    /// gives the later parameter update an object in which to set Target.
    /// </summary>
    private async Task<Job> AddJobAsync(Guid templateId, JobStatus status = JobStatus.New)
    {
        using var scope = _factory.Scope();
        var job = new Job { Id = Guid.NewGuid(), Name = "api", JobTemplateId = templateId, JobStatus = status, Parameters = "{}", CreatedDate = DateTimeOffset.Now };
        await scope.ServiceProvider.GetRequiredService<IJobStore>().AddRangeAsync(new[] { job });
        return job;
    }

    /// <summary>
    /// Opens a fresh scope on every call, so the polling loops below can call it again and again
    /// while the server changes the job.
    /// </summary>
    private async Task<Job> ReadJobAsync(Guid id)
    {
        using var scope = _factory.Scope();
        return await scope.ServiceProvider.GetRequiredService<IJobStore>().ReadByIdAsync(id);
    }

    private async Task<Guid> AddTemplateAsync(string name)
    {
        using var scope = _factory.Scope();
        return (await JobsFeatureTests.AddTemplateAsync(scope.ServiceProvider, name)).Id;
    }

    [Fact]
    public async Task Services_register_report_and_read_their_templates()
    {
        var templateId = await AddTemplateAsync("server api");
        var serviceId = Guid.NewGuid();
        // Registers a service with one template. The assertions below show that DisplayName comes
        // back as the model's name and TypeFullName as its typeFullName.
        var registered = await _client.PostJsonAsync($"/BgService/ServerApi/{serviceId}/ServiceRegistering", new ServiceRegisteringModel
        {
            Id = serviceId, Name = "api worker", Endpoint = "http://127.0.0.1:1",
            Templates = new[] { new TemplateModel { TemplateId = templateId, Options = new Dictionary<string, object> { ["DisplayName"] = "Shown", ["TypeFullName"] = "Some.Type" } } }
        });
        Assert.True((bool)registered["succeeded"], (string)registered["message"]);
        Assert.Equal("api worker", (string)registered["serviceName"]);
        Assert.Equal(("Shown", "Some.Type"), ((string)registered["serviceModels"][0]["name"], (string)registered["serviceModels"][0]["typeFullName"]));

        var info = await _client.GetJsonAsync($"/BgService/ServerApi/{serviceId}/ServiceInfo");
        Assert.Equal(templateId, (Guid)info["serviceModels"].Single()["templateId"]);
        // An id that was never registered is answered with succeeded false.
        Assert.False((bool)(await _client.GetJsonAsync($"/BgService/ServerApi/{Guid.NewGuid()}/ServiceInfo"))["succeeded"]);

        var report = await _client.PostJsonAsync($"/BgService/ServerApi/{serviceId}/ServiceReport", new ServiceEventArgsModel { EventName = "Reported", ServiceName = "api worker", Message = "hello" });
        Assert.True((bool)report["succeeded"], (string)report["message"]);
        // The report is checked in the store: it leaves the service available and records the
        // event with its message.
        using var scope = _factory.Scope();
        var store = scope.ServiceProvider.GetRequiredService<IServiceStore>();
        Assert.True((await store.ReadByIdAsync(serviceId)).IsAvailable);
        Assert.Contains(store.QueryEvents(serviceId), e => e.EventName == "Reported" && e.Message == "hello");
    }

    [Fact]
    public async Task A_pending_job_is_registered_logged_and_its_state_put_and_a_job_not_pending_is_refused()
    {
        var job = await AddJobAsync(await AddTemplateAsync("register"), JobStatus.Pending);
        // The back end's own ServerId is sent as the form field serviceId, standing as the service
        // that registers the job.
        var serviceId = _factory.ServerId;
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["serviceId"] = serviceId.ToString() });
        var registered = JObject.Parse(await (await _client.PostAsync($"/BgService/ServerApi/{job.Id}/Register", form)).Content.ReadAsStringAsync());
        Assert.True((bool)registered["succeeded"], (string)registered["message"]);
        Assert.Equal(job.Id, (Guid)registered["job"]["id"]);
        Assert.Equal(JobStatus.Registered, (await ReadJobAsync(job.Id)).JobStatus);

        // Registering the same job again fails, because the job is now Registered and no longer
        // Pending.
        var again = JObject.Parse(await (await _client.PostAsync($"/BgService/ServerApi/{job.Id}/Register", form)).Content.ReadAsStringAsync());
        Assert.False((bool)again["succeeded"]);
        Assert.StartsWith("Job is not pending", (string)again["message"]);

        Assert.True((bool)(await _client.PostJsonAsync($"/BgService/ServerApi/{job.Id}/PushJobLog", new { log = "working" }))["succeeded"]);
        // The assertion below reads state 1 and status 6 back as Succeeded and Completed. Both the
        // pushed log text and this log text end up in the job's logs.
        Assert.True((bool)(await _client.PostJsonAsync($"/BgService/ServerApi/{job.Id}/PutJobState", new { state = 1, status = 6, log = "done" }))["succeeded"]);
        var done = await ReadJobAsync(job.Id);
        Assert.Equal((JobState.Succeeded, JobStatus.Completed), (done.JobState, done.JobStatus));

        using var scope = _factory.Scope();
        var logs = (await scope.ServiceProvider.GetRequiredService<JobManager>().GetJobAsync(job.Id)).Logs.Select(l => l.Log).ToList();
        Assert.Contains("working", logs);
        Assert.Contains("done", logs);
        // Builds a JobManagerClient from the fixture's services. The update sets Target in the
        // stored Parameters JSON, and an unknown job id is reported as not succeeded.
        var client = ActivatorUtilities.CreateInstance<JobManagerClient>(scope.ServiceProvider);
        (await client.UpdateJobParametersAsync(job.Id, new Dictionary<string, object> { ["Target"] = "/b" })).ThrowIfNotSuccess();
        Assert.Equal("/b", (string)JObject.Parse((await ReadJobAsync(job.Id)).Parameters)["Target"]);
        Assert.False((await client.UpdateJobParametersAsync(Guid.NewGuid(), new Dictionary<string, object> { ["Target"] = "/b" })).Succeeded);
    }

    [Fact]
    public async Task A_job_is_distributed_to_a_worker_and_done_and_un_pended_with_its_delay_when_no_worker_takes_it()
    {
        var templateId = await AddTemplateAsync("distributed");
        var worker = new WorkerFactory(_factory, templateId);
        worker.StartServer();
        // Waits until ServiceManager lists a service for the template, so the job added next has a
        // worker to go to.
        using (var scope = _factory.Scope())
        {
            var services = scope.ServiceProvider.GetRequiredService<ServiceManager>();
            await Http.WaitForAsync(async () => (await services.GetServicesByTemplateV3Async(templateId)).modelServices?.Any() == true);
        }

        var job = await AddJobAsync(templateId);
        // The worker has to take the job and report it Completed, so a larger limit of 30 is
        // passed to the wait.
        await Http.WaitForAsync(async () => (await ReadJobAsync(job.Id)).JobStatus == JobStatus.Completed, 30);
        var done = await ReadJobAsync(job.Id);
        Assert.Equal((JobState.Succeeded, worker.ServiceId), (done.JobState, done.ServiceId));
        var states = JArray.Parse(done.StatesLog).Select(s => (JobStatus)(int)s["JobStatus"]).ToList();
        // Earlier entries of StatesLog are skipped; the tail must show the hand-over and the
        // completion in this order.
        Assert.Equal(new[] { JobStatus.Registering, JobStatus.Registered, JobStatus.Completed }, states.Skip(states.Count - 3));
        using (var scope = _factory.Scope())
        {
            var logs = (await scope.ServiceProvider.GetRequiredService<JobManager>().GetJobAsync(job.Id)).Logs.Select(l => l.Log);
            Assert.Contains("Test worker took job api", logs);
            Assert.Contains("Test worker finished job api", logs);
        }

        // With the worker disposed, the next job for this template finds no service to take it.
        await worker.DisposeAsync();
        var unserved = await AddJobAsync(templateId);
        // A single failed try is enough: the job is not failed but returned to New.
        await Http.WaitForAsync(async () => (await ReadJobAsync(unserved.Id)).TriedCount == 1, 30);
        var restored = await ReadJobAsync(unserved.Id);
        Assert.Equal(JobStatus.New, restored.JobStatus);
        // ProcessedDate is moved ahead as the retry delay; read right after the try, it must fall
        // between 20 and 31 seconds past the current time.
        Assert.InRange(restored.ProcessedDate.Value, DateTimeOffset.Now.AddSeconds(20), DateTimeOffset.Now.AddSeconds(31));
    }
}
