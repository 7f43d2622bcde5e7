// The README's example: a small workflow run by a minimal invoker (the workflow engine that hands the tasks an
// invoker is not in this code). Run it in this folder: dotnet run Workflow.cs
#:project ../JALRINIX.Backend.csproj
#:property Nullable=disable
#:property PublishAot=false
using JALRINIX.Workflow;
using JALRINIX.Workflow.Tasks;
using Microsoft.Extensions.Logging;

// The option values "$Order" and, in the next task, "$Customer" and "$Count" match keys of the
// context's Options set below, while "$OrderJson" is not among them.
var serialize = new JsonConvertTask { Description = "serialize", Options = new Dictionary<string, object> { ["input"] = "$Order", ["[result]"] = "$OrderJson" } };
// After the C# escapes, the input is the JSON text {"customer":"$($Customer)","count":"$Count"},
// so "$Count" sits inside a quoted string, not as a bare number.
var deserialize = new JsonConvertTask
{
    Description = "deserialize",
    Options = new Dictionary<string, object> { ["command"] = "Deserialize", ["input"] = "{\"customer\":\"$($Customer)\",\"count\":\"$Count\"}", ["[customer]"] = "$CustomerName" }
};
var done = new SuccessTask { Description = "done" };
var failed = new PendingTask { Description = "on failure" };

// Three links: serialize to deserialize, deserialize to done, and deserialize to failed, where
// only the last sets State to TaskState.Failed.
var context = new WfContext
{
    Tasks = new List<ITask> { serialize, deserialize, done, failed },
    Links = new List<WfLink> { new(serialize, deserialize), new(deserialize, done), new(deserialize, failed) { State = TaskState.Failed } },
    Options = new Dictionary<string, object> { ["$Order"] = new { Id = 7, Item = "tape" }, ["$Customer"] = "ACME", ["$Count"] = 3 }
};
// The run is awaited before the loops below read each task's State and the options.
await new Invoker().RunAsync(context);

foreach (var task in context.Tasks)
{
    Console.WriteLine($"{task.Description}: {task.State}");
}
// Skips "$Order" and any other key starting with it, except "$OrderJson"; "$Customer", "$Count"
// and other keys are printed as well.
foreach (var option in context.Options.Where(o => !o.Key.StartsWith("$Order") || o.Key == "$OrderJson"))
{
    Console.WriteLine($"{option.Key} = {Newtonsoft.Json.JsonConvert.SerializeObject(option.Value)}");
}

/// <summary>Starts the context's first task and continues along the links of the state each task ends in.</summary>
class Invoker : WfTask, IInvoker
{
    public EventHandler OnContinue { get; set; }
    public IContextFactory ContextFactory { get; set; }
    public bool Running { get; set; }
    public IContext InvokeContext { get; set; }

    /// <summary>
    /// InvokeContext is set before the start because ExecuteAsync reads it.
    /// </summary>
    public Task RunAsync(IContext context)
    {
        InvokeContext = context;
        return StartAsync(this);
    }

    protected override async Task ExecuteAsync()
    {
        // The start task is set before the next line reads Start.
        await InvokeContext.SetStartTaskAsync(Guid.Empty);
        await InvokeContext.Start.StartAsync(this);
    }

    /// <summary>
    /// Each next task is started and awaited before the following one begins.
    /// </summary>
    public async Task ContinueAsync(ITask current)
    {
        foreach (var next in await current.GetNextTasksAsync())
        {
            await next.StartAsync(this);
        }
    }

    public Task ReportAsync(ITask sender)
    {
        Console.WriteLine($"Reported by {sender.Description}: {sender.State} {sender.Message}");
        return Task.CompletedTask;
    }

    public void TaskLogging(string message, LogLevel level = LogLevel.Information, TaskState state = TaskState.Empty)
    {
    }
}
