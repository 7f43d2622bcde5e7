/*
 * Exercises the job, template and service managers and their stores directly through DI scopes,
 * without HTTP. QuietFactory gives the configured services at indexes 0 and 1 a Manual startup, so
 * no background work touches the jobs between steps. AddTemplateAsync creates a job type and a
 * template for tests that need one. Each test opens its own scope, and some steps use a second
 * scope so that a fresh context does the reading or saving.
 */
using JALRINIX.Station.Jobs;
using JALRINIX.Station.Jobs.Models;
using JALRINIX.Station.Jobs.Stores;
using JALRINIX.Station.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JALRINIX.Backend.Tests;

/// <summary>The program without its job query and distribution, so that nothing else touches the jobs.</summary>
public class QuietFactory : BackendFactory
{
    public QuietFactory()
    {
        // Manual startup keeps these two services from starting with the host.
        Settings["BackgroundService:File:Services:0:Options:Scheduled:StartupType"] = "Manual";
        Settings["BackgroundService:File:Services:1:Options:Scheduled:StartupType"] = "Manual";
    }
}

/// <summary>
/// The jobs feature managers through the real stores, on the SQL Server stand-in.
/// </summary>
public class JobsFeatureTests : IClassFixture<QuietFactory>
{
    private readonly QuietFactory _factory;

    public JobsFeatureTests(QuietFactory factory) => _factory = factory;

    /// <summary>
    /// Adds a new job type named "Workflow" on every call, then a template of that type. A failed
    /// result of either step throws. Passing the default id hands an empty Guid to the manager as
    /// is.
    /// </summary>
    internal static async Task<JobTemplate> AddTemplateAsync(IServiceProvider services, string name, bool manual = false, Guid id = default)
    {
        var (typeResult, type) = await services.GetRequiredService<IJobTypeStore>().AddAsync(new JobType { Name = "Workflow" });
        typeResult.ThrowIfNotSuccess();
        var (result, template) = await services.GetRequiredService<JobTemplateManager>()
            .AddAsync(new JobTemplate { Id = id, Name = name, Description = name, JobTypeId = type.Id, ManualEnabled = manual, SerializedData = "{}" });
        result.ThrowIfNotSuccess();
        return template;
    }

    /// <summary>
    /// Resolves a service from the scope's provider. GetRequiredService throws if it is not
    /// registered.
    /// </summary>
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task Job_lifecycle_pending_registered_logged_and_the_parent_completes_with_its_children()
    {
        // The parent's Parameters is not JSON, and the update of its parameters later in the test
        // is expected to fail.
        var parent = new Job { Id = Guid.NewGuid(), Name = "parent", Parameters = "not json" };
        var children = new[] { new Job { Id = Guid.NewGuid(), Name = "a", ParentId = parent.Id, Parameters = "{}" }, new Job { Id = Guid.NewGuid(), Name = "b", ParentId = parent.Id, Parameters = "{\"x\":1}" } };
        // The jobs are added in their own scope, which is disposed before the rest of the test, so
        // later reads do not come from entities this context still tracks.
        using (var adding = _factory.Scope())
        {
            (await Get<JobManager>(adding).AddRangeAsync(new[] { parent }.Concat(children))).result.ThrowIfNotSuccess();
        }
        using var scope = _factory.Scope();
        var jobs = Get<JobManager>(scope);

        (await jobs.PendingAsync(children[0].Id)).ThrowIfNotSuccess();
        // PendingAsync has to come first. Registering then moves the child to Registered, with
        // null as its second argument.
        var (registered, job) = await jobs.RegisteringAsync(children[0].Id, null);
        Assert.True(registered.Succeeded, registered.ToString());
        Assert.Equal(JobStatus.Registered, job.JobStatus);

        (await jobs.PutJobLogAsync(children[0].Id, "first log")).ThrowIfNotSuccess();
        (await jobs.PutJobStateAsync(new Job { Id = children[0].Id, JobState = JobState.Succeeded, JobStatus = JobStatus.Completed }, "done")).ThrowIfNotSuccess();
        // One child has completed, but the other has not finished, so the parent is still Empty.
        Assert.Equal(JobState.Empty, (await jobs.GetJobAsync(parent.Id)).JobState);

        (await jobs.PutJobStateAsync(new Job { Id = children[1].Id, JobState = JobState.Failed, JobStatus = JobStatus.Completed }, null)).ThrowIfNotSuccess();
        // Once the second child completes with Failed, the parent becomes Completed with a Failed
        // state, even though its other child succeeded.
        var parentView = await jobs.GetJobAsync(parent.Id);
        Assert.Equal(JobState.Failed, parentView.JobState);
        Assert.Equal(JobStatus.Completed, parentView.JobStatus);

        var view = await jobs.GetJobAsync(children[0].Id);
        // The logs come newest first: "done", given along with the state, then "first log".
        Assert.Equal(new[] { "done", "first log" }, view.Logs.Select(l => l.Log).ToArray());
        // StatesLog holds JSON entries, one of them with the reason "Job dispatching".
        Assert.Contains("\"Reason\":\"Job dispatching\"", view.StatesLog);
        Assert.True(view.IsProcessed);

        Assert.False((await jobs.UpdateParametersAsync(parent.Id, new Dictionary<string, object> { ["x"] = 1 })).Succeeded);
        (await jobs.UpdateParametersAsync(children[1].Id, new Dictionary<string, object> { ["x"] = 2, ["target"] = new { path = "/a" }, ["tags"] = new[] { "a", "b" } })).ThrowIfNotSuccess();
        var parameters = Newtonsoft.Json.Linq.JObject.Parse((await Get<IJobStore>(scope).ReadByIdAsync(children[1].Id)).Parameters);
        Assert.Equal(2, (int)parameters["x"]);
        Assert.Equal("/a", (string)parameters["target"]["path"]);
        Assert.Equal(new[] { "a", "b" }, parameters["tags"].Select(t => (string)t));
        // An unknown job id is refused rather than created.
        Assert.False((await jobs.UpdateParametersAsync(Guid.NewGuid(), new Dictionary<string, object> { ["x"] = 1 })).Succeeded);

        // GetTopJobsAsync must include the parent, the only job in this test with no ParentId.
        Assert.Contains(await jobs.GetTopJobsAsync(), j => j.Id == parent.Id);
    }

    [Fact]
    public async Task New_jobs_are_due_timed_out_or_retried_ones_by_priority_then_age()
    {
        using var scope = _factory.Scope();
        var template = await AddTemplateAsync(scope.ServiceProvider, "query");
        var now = DateTimeOffset.Now;
        // CreatedDate is set to now minus age minutes, so a larger age means an older job.
        // ProcessedDate is passed through as given, including null and future times.
        Job Make(string name, JobStatus status, DateTimeOffset? processed, Priority priority = Priority.Default, JobState state = JobState.Empty, int tried = 0, int age = 0) =>
            new Job { Id = Guid.NewGuid(), Name = name, JobTemplateId = template.Id, JobStatus = status, JobState = state, ProcessedDate = processed, Priority = priority, TriedCount = tried, CreatedDate = now.AddMinutes(-age) };
        var jobs = new[]
        {
            Make("due-old", JobStatus.New, null, age: 10),
            Make("due-urgent", JobStatus.New, null, Priority.Normal),
            Make("due-young", JobStatus.New, null, age: 1),
            Make("delayed", JobStatus.New, now.AddMinutes(5)),
            Make("pending-timed-out", JobStatus.Pending, now.AddMinutes(-10), tried: 1, age: 5),
            Make("pending-recent", JobStatus.Pending, now),
            Make("pending-tried-out", JobStatus.Pending, now.AddMinutes(-10), tried: 3),
            Make("retry", JobStatus.Completed, now.AddMinutes(-1), state: JobState.Retry, age: 3),
            Make("failed", JobStatus.Completed, now.AddMinutes(-1), state: JobState.Failed),
        };
        var store = Get<IJobStore>(scope);
        await store.AddRangeAsync(jobs);
        // Calls the store with this test's template id, a top count, three time spans of 30 s, 3
        // min and 1 h, and Priority.Default.
        Task<(OperationResult, IEnumerable<Job>)> QueryAsync(int top) =>
            store.GetNewJobsAsync(default, new[] { template.Id }, top, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(3), TimeSpan.FromHours(1), Priority.Default);

        // The jobs taken are due-urgent (Normal priority) first, then the oldest: due-old (age 10)
        // and pending-timed-out (age 5). Then follow retry (age 3) and due-young (age 1). delayed
        // (processed in the future), pending-recent (processed now), pending-tried-out (tried 3
        // times) and failed are never returned.
        var (result, found) = await QueryAsync(3);
        Assert.True(result.Succeeded, result.ToString());
        // The names are sorted before comparing because only the set is asserted, not the order of
        // the result.
        Assert.Equal(new[] { "due-old", "due-urgent", "pending-timed-out" }, found.Select(j => j.Name).OrderBy(n => n).ToArray());
        Assert.All(found, j => Assert.Equal(JobStatus.New, j.JobStatus));
        // The timed-out pending job comes back as New, and its TriedCount goes from 1 to 2.
        Assert.Equal(2, found.Single(j => j.Name == "pending-timed-out").TriedCount);

        Assert.Equal(new[] { "due-young", "retry" }, (await QueryAsync(10)).Item2.Select(j => j.Name).OrderBy(n => n).ToArray());
        // Jobs handed out by the earlier calls are not handed out again, so a third call finds
        // none.
        Assert.Empty((await QueryAsync(10)).Item2);
    }

    [Fact]
    public async Task Un_pending_counts_a_failure_only_when_asked_and_waits_the_delay_of_the_try()
    {
        using var scope = _factory.Scope();
        var jobs = Get<JobManager>(scope);
        var id = Guid.NewGuid();
        await Get<IJobStore>(scope).AddRangeAsync(new[] { new Job { Id = id, Name = "unpend" } });
        var store = Get<IJobStore>(scope);

        (await jobs.PendingAsync(id)).ThrowIfNotSuccess();
        // With false as the third argument, the job returns to New and TriedCount stays 0.
        var (result, status) = await jobs.UnPendingAsync(id, null, false);
        Assert.True(result.Succeeded, result.ToString());
        Assert.Equal(JobStatus.New, status);
        Assert.Equal(0, (await store.ReadByIdAsync(id)).TriedCount);

        (await jobs.PendingAsync(id)).ThrowIfNotSuccess();
        (await jobs.UnPendingAsync(id, new[] { TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(3) }, true)).Item1.ThrowIfNotSuccess();
        var job = await store.ReadByIdAsync(id);
        Assert.Equal(1, job.TriedCount);
        Assert.InRange(job.ProcessedDate.Value, DateTimeOffset.Now.AddSeconds(100), DateTimeOffset.Now.AddSeconds(130));

        // A second UnPendingAsync without a PendingAsync before it fails, and so does an unknown
        // id.
        Assert.False((await jobs.UnPendingAsync(id, null, true)).Item1.Succeeded);
        Assert.False((await jobs.UnPendingAsync(Guid.NewGuid(), null, true)).Item1.Succeeded);
    }

    [Fact]
    public async Task Job_templates_are_updated_cloned_and_listed_by_administrators_only()
    {
        using var scope = _factory.Scope();
        var templates = Get<JobTemplateManager>(scope);
        // ManualEnabled is set, and the template is expected among the executable templates listed
        // further down.
        var template = await AddTemplateAsync(scope.ServiceProvider, "ingest", manual: true);

        (await templates.UpdateDataAsync(template.Id, "{\"tasks\":[]}")).ThrowIfNotSuccess();
        (await templates.UpdateDesignAsync(template.Id, new JobTemplate { Name = "ingest2", Description = "d", Parameters = "{}", SerializedData = "{\"tasks\":[1]}" })).ThrowIfNotSuccess();
        // The edit view is built from the stored row, so it shows the name set by
        // UpdateDesignAsync. The values of its JobTypes options are id strings.
        var edit = await templates.CreateEditViewAsync(await Get<IJobTemplateStore>(scope).ReadByIdAsync(template.Id));
        Assert.Equal("ingest2", edit.Name);
        Assert.Contains(edit.JobTypes, t => Guid.Parse(t.Value) == template.JobTypeId);
        // ToModel turns the view back into a model. Only Description is changed before the model
        // is saved.
        var model = edit.ToModel();
        model.Description = "details";
        // The save runs in a fresh scope, so a new context persists the model taken from the edit
        // view.
        using (var saving = _factory.Scope())
        {
            (await Get<JobTemplateManager>(saving).UpdateAsync(model)).ThrowIfNotSuccess();
        }

        // The clone takes the given name and copies the updated description and SerializedData.
        // Its third argument is null.
        var (cloned, clone) = await templates.CloneAsync(template.Id, "copy", null);
        Assert.True(cloned.Succeeded, cloned.ToString());
        var stored = await Get<IJobTemplateStore>(scope).ReadByIdAsync(clone.Id);
        Assert.Equal(("copy", "details", "{\"tasks\":[1]}"), (stored.Name, stored.Description, stored.SerializedData));
        Assert.Contains(await templates.GetExecutableJobTemplatesAsync(), t => t.Id == template.Id);
        // Only the original matches "ingest2", because the clone is named "copy".
        Assert.Single(await (await templates.QueryAsync("ingest2")).ToListAsync());

        // A scope for "users" is used here; both the data update and the clone are refused as
        // unauthorized.
        using var user = _factory.Scope("users");
        var refused = await Get<JobTemplateManager>(user).UpdateDataAsync(template.Id, "{}");
        Assert.True(refused.IsUnauthorized());
        Assert.True((await Get<JobTemplateManager>(user).CloneAsync(template.Id, "x", null)).operation.IsUnauthorized());
    }

    [Fact]
    public async Task Services_register_with_their_templates_and_are_found_by_template()
    {
        using var scope = _factory.Scope();
        var services = Get<ServiceManager>(scope);
        var template = await AddTemplateAsync(scope.ServiceProvider, "transcode");
        var id = Guid.NewGuid();
        // Registers one template with a QueueSize option of 3.
        var registering = new ServiceRegisteringModel
        {
            Id = id, Name = "worker", Endpoint = "http://127.0.0.1:5001",
            Templates = new[] { new TemplateModel { TemplateId = template.Id, Options = new Dictionary<string, object> { ["QueueSize"] = 3 } } }
        };
        // The template options come back stored as a JSON string.
        var (result, service, serviceTemplates) = await services.StartupRegisteringAsync(registering);
        Assert.True(result.Succeeded, result.ToString());
        Assert.Equal("worker", service.Name);
        Assert.Contains("\"QueueSize\":3", serviceTemplates.Single().Options);
        // Registering again with the same id returns the existing service rather than failing.
        Assert.Equal(id, (await services.StartupRegisteringAsync(registering)).service.Id);

        Assert.Equal(id, (await services.GetServicesByTemplateAsync(template.Id)).services.Single().Id);
        Assert.Equal("http://127.0.0.1:5001", (await services.GetServicesByTemplateV2Async(template.Id)).modelServices.Single().EndPoint);
        // V3 lists only services that have reported online, so it is empty until ReportOnlineAsync
        // is called.
        Assert.Empty((await services.GetServicesByTemplateV3Async(template.Id)).modelServices);
        (await services.ReportOnlineAsync(id)).ThrowIfNotSuccess();
        Assert.Single((await services.GetServicesByTemplateV3Async(template.Id)).modelServices);

        (await services.DisabledAsync(id)).ThrowIfNotSuccess();
        // A disabled service drops out of the template lookup and out of the query for available
        // services.
        Assert.Empty((await services.GetServicesByTemplateAsync(template.Id)).services);
        Assert.Empty(await (await services.QueryAsync("worker", available: true)).ToListAsync());
        (await services.EnabledAsync(id)).ThrowIfNotSuccess();
        var store = Get<IServiceStore>(scope);
        var events = new[] { new ServiceEventLog { Id = Guid.NewGuid(), ServiceId = id, EventName = "a" }, new ServiceEventLog { Id = Guid.NewGuid(), ServiceId = id, EventName = "b" } };
        (await store.AddEventsAsync(events)).ThrowIfNotSuccess();
        (await store.UpdateEventDataAsync(events[0].Id, "data of a")).ThrowIfNotSuccess();
        // Events are ordered by name, a then b. Only a's data was set, so b's data is null.
        Assert.Equal(new[] { "data of a", null }, await store.QueryEvents(id).OrderBy(e => e.EventName).Select(e => e.Data).ToArrayAsync());
        Assert.False((await services.ReportOnlineAsync(Guid.NewGuid())).Succeeded);
        // Updating an unknown service gives the message "Service not found".
        Assert.Equal("Service not found", (await services.UpdateAsync(new Service { Id = Guid.NewGuid(), Name = "none" })).Message);

        var other = await AddTemplateAsync(scope.ServiceProvider, "other");
        (await services.SaveJobTemplatesAsync(id, new[] { new ServiceJobTemplate { ServiceId = id, JobTemplateId = other.Id, Options = "{}" } })).ThrowIfNotSuccess();
        Assert.Empty((await services.GetServicesByTemplateAsync(template.Id)).services);
        Assert.Single((await services.GetServicesByTemplateAsync(other.Id)).services);

        (await Get<ServiceProviderManager>(scope).DeleteServiceInServiceJobTemplateAsync(id)).ThrowIfNotSuccess();
        Assert.Empty((await services.GetServicesByTemplateAsync(other.Id)).services);
    }
}
