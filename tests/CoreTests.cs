/*
 * Unit tests of core helpers that need no host. They cover OperationResult's success, failure and
 * JSON-safe forms, and how a workflow task reads its Options, with case-insensitive keys and type
 * conversion. They also cover MergeOptions in its copy and in-place modes.
 */
using JALRINIX;
using JALRINIX.Workflow;
using JALRINIX.Workflow.Tasks;
using Xunit;

namespace JALRINIX.Backend.Tests;

public class CoreTests
{
    [Fact]
    public void OperationResult_fails_with_its_exception_and_is_made_safe_for_json()
    {
        // Success must give a new result each time: a Message set on one must not appear on the
        // next.
        var first = OperationResult.Success;
        first.Message = "changed";
        Assert.Null(OperationResult.Success.Message);

        var error = new InvalidOperationException("broken");
        var failed = OperationResult.Failed(error);
        Assert.False(failed.Succeeded);
        Assert.Equal("broken", failed.ToString());
        // ThrowIfNotSuccess rethrows the very exception the result was made from.
        Assert.Same(error, Assert.Throws<InvalidOperationException>(() => failed.ThrowIfNotSuccess()));

        // ToJsonSafetyResult drops the exception but keeps its message, so the result serializes
        // with Newtonsoft.Json.
        var safe = failed.ToJsonSafetyResult();
        Assert.Null(safe.Exception);
        Assert.Equal("broken", safe.Message);
        Assert.Contains("broken", Newtonsoft.Json.JsonConvert.SerializeObject(safe));
        // A failure made from a view message alone has that message as its text.
        Assert.Equal("Api Readonly enabled", OperationResult.Failed(viewMessage: "Api Readonly enabled").ToString());
    }

    [Fact]
    public async Task A_task_reads_its_options_converted_to_the_type_it_asks_for()
    {
        // State is read from the name "failed" under key State and, below, from the number 2 under
        // key state. So keys ignore case, and both names and numbers convert to TaskState, with 2
        // being Processing.
        var byName = new SuccessTask { Options = new Dictionary<string, object> { ["State"] = "failed" } };
        await byName.StartAsync(null);
        Assert.Equal(TaskState.Failed, byName.State);

        var byNumber = new SuccessTask { Options = new Dictionary<string, object> { ["state"] = 2L } };
        await byNumber.StartAsync(null);
        Assert.Equal(TaskState.Processing, byNumber.State);

        // $(Name) inside the value of Dir is replaced too, so references resolve inside referenced
        // values. The given pattern selects #{...} as the outer syntax.
        var referenced = new Dictionary<string, object> { ["Dir"] = "/media/$(Name)", ["Name"] = "a" };
        Assert.Equal("in /media/a", byNumber.GetReplacedOption("in #{Dir}", referenced, @"#\{(?<name>\w+)\}"));
    }

    [Fact]
    public void Merged_options_keep_the_defaults_unless_asked_to_change_them_in_place()
    {
        var defaults = new Dictionary<string, object> { ["QueueSize"] = 5L, ["Delay"] = "00:00:30" };
        // With both flags true, the merge returns a copy and matches keys ignoring case, leaving
        // defaults untouched.
        var merged = defaults.MergeOptions(true, true, new Dictionary<string, object> { ["queuesize"] = 9L });
        Assert.Equal(9L, merged["QueueSize"]);
        Assert.Equal(5L, defaults["QueueSize"]);

        // With both flags false, defaults is changed in place, but its existing values are kept
        // and only new keys such as Name are added.
        defaults.MergeOptions(false, false, new Dictionary<string, object> { ["QueueSize"] = 7L, ["Name"] = "x" });
        Assert.Equal(5L, defaults["QueueSize"]);
        Assert.Equal("x", defaults["Name"]);
    }
}
