/*
 * Exercises the workflow engine end to end. TestInvoker stands in for the engine: it stores a
 * WfContext, starts the context's start task, starts the next tasks of each task that continues,
 * and records the tasks that report back. Each test builds a context from tasks, links and options
 * and runs it through a fresh invoker. It then reads the outcome from the context options, the
 * task states and the invoker's report list. The task factory and the job queue pool come from the
 * shared QuietFactory fixture, whose server is started before every test.
 */
using JALRINIX.BackgroundService;
using JALRINIX.Station.Jobs;
using JALRINIX.Workflow;
using JALRINIX.Workflow.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace JALRINIX.Backend.Tests;

/// <summary>The part of the workflow engine that hands the tasks an invoker: it starts the context's first task and
/// continues along the links of the state each task ends in.</summary>
public class TestInvoker : WfTask, IInvoker
{
    public EventHandler OnContinue { get; set; }
    public IContextFactory ContextFactory { get; set; }
    /// <summary>
    /// Set to true when the run starts and back to false when any task reports.
    /// </summary>
    public bool Running { get; set; }
    public IContext InvokeContext { get; set; }
    /// <summary>
    /// Tasks that called ReportAsync, in call order; the tests expect failed and loop-stopped tasks
    /// to appear here.
    /// </summary>
    public List<ITask> Reported { get; } = new();

    /// <summary>
    /// The context is stored first because ExecuteAsync reads InvokeContext; the invoker then
    /// starts itself as a task, with itself as the invoker.
    /// </summary>
    public async Task RunAsync(IContext context)
    {
        InvokeContext = context;
        await StartAsync(this);
    }

    protected override async Task ExecuteAsync()
    {
        Running = true;
        // The first test expects this call to make the first task in the list the context's Start.
        await InvokeContext.SetStartTaskAsync(Guid.Empty);
        await InvokeContext.Start.StartAsync(this);
    }

    public async Task ContinueAsync(ITask current)
    {
        // Each next task is awaited before the following one starts, so branches run one after
        // another in the order returned, not in parallel.
        foreach (var next in await current.GetNextTasksAsync())
        {
            await next.StartAsync(this);
        }
    }

    public Task ReportAsync(ITask sender)
    {
        Reported.Add(sender);
        Running = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Log output is dropped, which keeps test runs silent.
    /// </summary>
    public void TaskLogging(string message, LogLevel level = LogLevel.Information, TaskState state = TaskState.Empty)
    {
    }
}

/// <summary>A task whose "(key)" outputs are merged into lists of the context.</summary>
public class MergingTask : OutputMergeableTask
{
    protected override Task ExecuteAsync()
    {
        // The value is stored under "items"; the "(items)" option then names the context key that
        // OutputMapping merges it into.
        Result("items", GetOption<string>("item"));
        State = TaskState.Succeeded;
        OutputMapping();
        return StateChangedAsync();
    }
}

public class WorkflowTests : IClassFixture<QuietFactory>
{
    private readonly QuietFactory _factory;

    public WorkflowTests(QuietFactory factory)
    {
        _factory = factory;
        // xUnit builds a new test class instance for every test, so StartServer runs before each
        // test against the same fixture.
        factory.StartServer();
    }

    /// <summary>
    /// Builds a context whose task list keeps the given order; the order decides which task is the
    /// start.
    /// </summary>
    private static WfContext Context(params ITask[] tasks) => new WfContext { Tasks = tasks.ToList() };

    [Fact]
    public async Task A_workflow_converts_json_maps_its_outputs_and_follows_the_link_of_each_state()
    {
        // "[result]" maps the task's result output to the context name "$OrderJson".
        var serialize = new JsonConvertTask { Description = "serialize", Options = new Dictionary<string, object> { ["input"] = "$Order", ["[result]"] = "$OrderJson" } };
        var deserialize = new JsonConvertTask
        {
            Description = "deserialize",
            Options = new Dictionary<string, object> { ["command"] = "Deserialize", ["input"] = "{\"customer\":\"$($Customer)\",\"count\":\"$Count\"}", ["[customer]"] = "$CustomerName" }
        };
        var done = new SuccessTask { Description = "done" };
        var failed = new PendingTask { Description = "failed" };
        var context = Context(serialize, deserialize, done, failed);
        context.Links = new List<WfLink> { new(serialize, deserialize), new(deserialize, done), new(deserialize, failed) { State = TaskState.Failed } };
        // The customer text holds quotes and backslashes; the assertion below expects it to come
        // back unchanged, so "$( )" substitution must keep it valid inside the JSON string.
        context.Options = new Dictionary<string, object> { ["$Order"] = new { Id = 7 }, ["$Customer"] = "\"ACME\" \\\\nas\\a\\", ["$Count"] = 3L };

        await new TestInvoker().RunAsync(context);

        Assert.Same(serialize, context.Start);
        Assert.Equal("{\"Id\":7}", context.Options["$OrderJson"]);
        Assert.Equal("\"ACME\" \\\\nas\\a\\", context.Options["$CustomerName"]);
        // The JSON holds the quoted text "$Count", yet the deserialized value is expected to be
        // the long 3 taken from the context, not text.
        Assert.Equal(3L, ((OptionCollection)context.Options["$JsonConvertResult"])["count"]);
        // Deserialize succeeded, so only the default link to done was followed, and failed was
        // never started.
        Assert.Equal((TaskState.Succeeded, TaskState.Empty), (done.State, failed.State));
        // Next tasks are chosen by the finished task's Id and State; the Failed state selects only
        // the Failed link.
        Assert.Equal(new[] { failed }, await context.GetNextTasksAsync(new PendingTask { Id = deserialize.Id, State = TaskState.Failed }));
        context.Links.Add(new(deserialize, done) { State = TaskState.Failed });
        // Even with two links to done, each target Id appears once, in the order of the first
        // links.
        Assert.Equal(new[] { done.Id, failed.Id }, (await context.GetTargetTaskIdsAsync(deserialize.Id)).Keys);
        // The state of the first deserialize-to-done link (the default, Succeeded) is kept, not
        // the Failed one added later.
        Assert.Equal(TaskState.Succeeded, (await context.GetSourceTaskIdsAsync(done.Id))[deserialize.Id]);

        var unset = new JsonConvertTask { Options = new Dictionary<string, object> { ["command"] = "Deserialize", ["input"] = "{\"name\":\"$($Unset)\"}" } };
        // A "$( )" reference to a name missing from the options still lets the task succeed.
        await new TestInvoker().RunAsync(new WfContext { Tasks = new List<ITask> { unset }, Options = new Dictionary<string, object>() });
        Assert.Equal(TaskState.Succeeded, unset.State);

        var broken = new JsonConvertTask { Options = new Dictionary<string, object> { ["command"] = "Deserialize", ["input"] = "not json" } };
        var handler = new ProcessingTask { Description = "handler" };
        var invoker = new TestInvoker();
        // The only link from broken fires on Failed.
        await invoker.RunAsync(new WfContext { Tasks = new List<ITask> { broken, handler }, Links = new List<WfLink> { new(broken, handler) { State = TaskState.Failed } } });
        Assert.Equal(TaskState.Failed, broken.State);
        Assert.Equal(new ITask[] { broken }, invoker.Reported);
        // The test expects the failure to be reported to the invoker and the Failed link's handler
        // to stay untouched.
        Assert.Equal(TaskState.Empty, handler.State);
    }

    [Fact]
    public async Task Tasks_are_found_by_full_name_and_set_the_state_they_are_made_for()
    {
        var tasks = _factory.Services.GetRequiredService<ITaskFactory>();
        foreach (var type in new[] { typeof(SuccessTask), typeof(PendingTask), typeof(ProcessingTask), typeof(ConsoleReadLineTask), typeof(JsonConvertTask), typeof(LocalQueueJobTask) })
        {
            // The factory resolves each task type by its full type name.
            Assert.IsType(type, tasks.GetTask(type.FullName));
        }
        // Unknown names give null rather than an exception.
        Assert.Null(tasks.GetTask("JALRINIX.Workflow.Tasks.Unknown"));

        foreach (var (task, state) in new (ITask, TaskState)[] { (new PendingTask(), TaskState.Pending), (new ProcessingTask(), TaskState.Processing), (new SuccessTask(), TaskState.Succeeded) })
        {
            // No invoker is passed; these tasks only set their own state.
            await task.StartAsync(null);
            Assert.Equal(state, task.State);
        }

        var before = Console.In;
        // Console.In is process-wide, so the reader is swapped in here and restored in finally for
        // the other tests.
        Console.SetIn(new StringReader("typed"));
        try
        {
            var read = new ConsoleReadLineTask();
            var context = Context(read);
            await new TestInvoker().RunAsync(context);
            Assert.Equal("typed", context.Options["$ConsoleLine"]);
        }
        finally
        {
            Console.SetIn(before);
        }
    }

    [Fact]
    public async Task Local_queue_jobs_go_to_the_dispatcher_queue_or_to_the_queues_of_their_templates()
    {
        var pool = _factory.Services.GetRequiredService<JobQueuePool<IJobQueue<Job>, Job>>();
        var templateId = Guid.NewGuid();
        var templateQueue = pool.GetOrCreate(templateId, "Template queue");
        // One job uses the template whose queue exists; the other points at a template Id with no
        // queue.
        var jobs = new List<Job> { new() { Id = Guid.NewGuid(), JobTemplateId = templateId }, new() { Id = Guid.NewGuid(), JobTemplateId = Guid.NewGuid() } };
        var tasks = _factory.Services.GetRequiredService<ITaskFactory>();

        var toTemplates = tasks.GetTask(typeof(LocalQueueJobTask).FullName);
        toTemplates.Options = new Dictionary<string, object> { ["input"] = "$SyncPending", ["[count]"] = "$ProcessedCount" };
        var context = Context(toTemplates);
        context.Options = new Dictionary<string, object> { ["$SyncPending"] = jobs };
        await new TestInvoker().RunAsync(context);
        Assert.Equal(TaskState.Succeeded, toTemplates.State);
        // The count covers both jobs, although only the first lands in a template queue.
        Assert.Equal(2, context.Options["$ProcessedCount"]);
        // Only the job whose template queue was created is expected there.
        Assert.Equal(new[] { jobs[0].Id }, templateQueue.GetJobs().Select(j => j.Id));

        var toDispatcher = tasks.GetTask(typeof(LocalQueueJobTask).FullName);
        toDispatcher.Options = new Dictionary<string, object> { ["input"] = "$SyncPending", ["forJobDispatch"] = true };
        // The same options dictionary is reused; with "forJobDispatch" both jobs go to the
        // dispatcher queue in list order.
        await new TestInvoker().RunAsync(new WfContext { Tasks = new List<ITask> { toDispatcher }, Options = context.Options });
        Assert.Equal(jobs.Select(j => j.Id), pool.Get(JobDispatcherBuilderExtensions.JobDispatcherType).GetJobs().Select(j => j.Id));
    }

    [Fact]
    public async Task A_loop_is_stopped_after_three_runs()
    {
        var looping = new SuccessTask { Description = "looping" };
        var invoker = new TestInvoker();
        // A link from the task to itself makes every run start it again.
        await invoker.RunAsync(new WfContext { Tasks = new List<ITask> { looping }, Links = new List<WfLink> { new(looping, looping) } });
        Assert.Equal(TaskState.Failed, looping.State);
        Assert.Equal("Loop detected in looping", looping.Message);
        Assert.Equal(new ITask[] { looping }, invoker.Reported);
    }

    [Fact]
    public async Task Options_resolve_names_and_replacements_against_the_context_and_outputs_merge_into_lists()
    {
        var task = new SuccessTask { Options = new Dictionary<string, object> { ["path"] = "/in/$(Folder)/$($File)", ["folder"] = "$Folder", ["size"] = "$Size", ["off"] = false } };
        // InvokeContext is set directly, with no run; options resolve through the invoker's
        // context alone.
        var invoker = new TestInvoker { InvokeContext = new WfContext { Options = new Dictionary<string, object> { ["$Folder"] = "a", ["$File"] = "b.mxf", ["$Size"] = "12" } } };
        task.Invoker = invoker;
        // "$(Folder)" resolves through the "$Folder" key, and "$($File)" through "$File".
        Assert.Equal("/in/a/b.mxf", task.GetOptionAsString("path"));
        Assert.Equal("a", task.GetOption<string>("folder"));
        // The text "12" is converted to int.
        Assert.Equal(12, task.GetOption<int>("size"));
        // A stored false wins over the default true; a missing key falls back to the default.
        Assert.False(task.GetOption("off", true));
        Assert.True(task.GetOption("missing", true));
        // A "$" name that is not among the task's options is read from the context.
        Assert.Equal("b.mxf", task.GetOption<string>("$File"));
        Assert.Throws<KeyNotFoundException>(() => task.GetMandatoryOptionAsString("missing"));

        var first = new MergingTask { Options = new Dictionary<string, object> { ["item"] = "one", ["(items)"] = "All" } };
        var second = new MergingTask { Options = new Dictionary<string, object> { ["item"] = "two", ["(items)"] = "All" } };
        var context = Context(first, second);
        context.Links = new List<WfLink> { new(first, second) };
        context.Options = new Dictionary<string, object> { ["All"] = "zero" };
        await new TestInvoker().RunAsync(context);
        // The existing "zero" becomes the first list item, followed by each task's output in run
        // order.
        Assert.Equal(new object[] { "zero", "one", "two" }, (IEnumerable<object>)context.Options["All"]);

        var reset = new SuccessTask();
        await reset.StartAsync(null);
        // Once the run has finished, the flag is expected to be clear.
        Assert.False(reset.StateChanged);
        reset.ResetState();
        Assert.Equal(TaskState.Empty, reset.State);
        Assert.True(reset.StateChanged);
        var fresh = new SuccessTask();
        fresh.ResetState();
        // Resetting a task already at Empty leaves the flag clear; the flag is raised only by a
        // real change of state.
        Assert.False(fresh.StateChanged);
        fresh.State = TaskState.Failed;
        Assert.True(fresh.StateChanged);
    }
}
