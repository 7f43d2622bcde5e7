/*
 * Tests the Sync API, which turns SyncData rows into jobs of the templates configured per
 * table#target key. SyncFactory maps three keys to a single template and gives INFORTAPE#cms its
 * own query options. The test constructor makes sure that template exists. Each test seeds rows
 * through ISyncDataStore with times relative to now, then calls the endpoints and checks the JSON
 * they return, including the messages for missing rows and unconfigured keys.
 */
using JALRINIX.Station.Sync;
using JALRINIX.Station.Sync.Data;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALRINIX.Backend.Tests;

/// <summary>The program with a sync job template for INFORTAPE#cms and its query options.</summary>
public class SyncFactory : QuietFactory
{
    /// <summary>
    /// One template id serves every configured key, so each job produced is checked against this
    /// value.
    /// </summary>
    public Guid TemplateId { get; } = Guid.NewGuid();

    public SyncFactory()
    {
        // The template keys are lower case while the option key is upper case. The tests show both
        // are matched regardless of case, and the error messages show the key built from a row in
        // lower case.
        Settings["JALRINIX:Station2:ApiOptions:SyncJobTemplates:infortape#cms"] = TemplateId.ToString();
        Settings["JALRINIX:Station2:ApiOptions:SyncJobTemplates:rules#archive"] = TemplateId.ToString();
        Settings["JALRINIX:Station2:ApiOptions:SyncJobTemplates:others#archive"] = TemplateId.ToString();
        Settings["JALRINIX:Station2:ApiOptions:QueryOptions:INFORTAPE#cms:TimeOutMinutes"] = "60";
        Settings["JALRINIX:Station2:ApiOptions:QueryOptions:INFORTAPE#cms:TimeWaitSeconds"] = "30";
    }
}

/// <summary>The Sync API: sync requests of the Station2 database made into jobs of the configured templates.</summary>
public class SyncApiTests : IClassFixture<SyncFactory>
{
    private readonly SyncFactory _factory;
    private readonly HttpClient _client;

    public SyncApiTests(SyncFactory factory)
    {
        _factory = factory;
        _client = factory.Client();
        using var scope = factory.Scope();
        // The constructor runs for every test while the fixture is shared, so the template is
        // added only if it is not there yet. Result and Wait block because a constructor cannot
        // await.
        if (scope.ServiceProvider.GetRequiredService<Station.Jobs.Stores.IJobTemplateStore>().ReadByIdAsync(factory.TemplateId).Result == null)
        {
            JobsFeatureTests.AddTemplateAsync(scope.ServiceProvider, "sync to cms", id: factory.TemplateId).Wait();
        }
    }

    /// <summary>
    /// requestedMinutesAgo may be negative, which puts the request in the future. SyncTime and
    /// TriedCount stay null unless they are given.
    /// </summary>
    private async Task<SyncData> AddAsync(string table, string target, SyncStatus status = SyncStatus.ReadyToSync, int requestedMinutesAgo = 1, int? syncedSecondsAgo = null, int? tried = null)
    {
        var syncData = new SyncData
        {
            Id = Guid.NewGuid(), Table = table, SyncTarget = target, SyncId = Guid.NewGuid(), SyncStatus = status,
            RequestTime = DateTimeOffset.Now.AddMinutes(-requestedMinutesAgo), SyncTime = syncedSecondsAgo == null ? null : DateTimeOffset.Now.AddSeconds(-syncedSecondsAgo.Value), TriedCount = tried
        };
        using var scope = _factory.Scope();
        await scope.ServiceProvider.GetRequiredService<ISyncDataStore>().AddAsync(syncData);
        return syncData;
    }

    [Fact]
    public async Task Options_are_those_of_the_table_and_target_or_the_default()
    {
        Assert.Equal(30, (int)(await _client.GetJsonAsync("/Sync/Api/GetOptions?table=infortape&target=CMS"))["TimeWaitSeconds"]);
        // A key with no options of its own falls back to a wait of 120 seconds.
        Assert.Equal(120, (int)(await _client.GetJsonAsync("/Sync/Api/GetOptions?table=other&target=cms"))["TimeWaitSeconds"]);
    }

    [Fact]
    public async Task A_sync_request_is_registered_once_as_a_job_of_its_template()
    {
        var request = await AddAsync("INFORTAPE", "cms");
        // The job takes the configured template, and its Parameters JSON carries the row's SyncId
        // as $SyncId.
        var registered = await _client.PostJsonAsync($"/Sync/Api/RegisterSync/{request.Id}");
        Assert.True((bool)registered["succeeded"], (string)registered["message"]);
        Assert.Equal(_factory.TemplateId, (Guid)registered["data"]["jobTemplate"]["id"]);
        Assert.Equal(request.SyncId.ToString(), (string)JObject.Parse((string)registered["data"]["parameters"])["$SyncId"]);

        // A second registration of the same row is refused.
        Assert.StartsWith("Cannot registering", (string)(await _client.PostJsonAsync($"/Sync/Api/RegisterSync/{request.Id}"))["message"]);
        Assert.Equal("Sync data not found", (string)(await _client.PostJsonAsync($"/Sync/Api/RegisterSync/{Guid.NewGuid()}"))["message"]);
        var unconfigured = await AddAsync("INFORTAPE", "web");
        // The message names the key built from the row, so INFORTAPE and web become infortape#web.
        Assert.Equal("Sync template was not configured for infortape#web", (string)(await _client.PostJsonAsync($"/Sync/Api/RegisterSync/{unconfigured.Id}"))["message"]);
    }

    [Fact]
    public async Task A_sync_is_read_as_a_job_or_refused()
    {
        // A row can be read as a job even when it is in Error with nine tries.
        var request = await AddAsync("INFORTAPE", "cms", SyncStatus.Error, tried: 9);
        var job = await _client.PostJsonAsync($"/Sync/Api/GetSyncAsJob/{request.Id}");
        Assert.True((bool)job["succeeded"], (string)job["message"]);
        // $SyncTable keeps the row's table as stored, in upper case.
        Assert.Equal("INFORTAPE", (string)JObject.Parse((string)job["data"]["parameters"])["$SyncTable"]);
        Assert.False((bool)(await _client.PostJsonAsync($"/Sync/Api/GetSyncAsJob/{Guid.NewGuid()}"))["succeeded"]);
        var unconfigured = await AddAsync("Story", "cms");
        Assert.Equal("Sync template was not configured for story#cms", (string)(await _client.PostJsonAsync($"/Sync/Api/GetSyncAsJob/{unconfigured.Id}"))["message"]);
    }

    [Fact]
    public async Task Requests_are_taken_when_ready_stale_or_failed_fewer_than_four_times_in_the_window_oldest_first()
    {
        // Only the first three rows qualify: a ready row 5 minutes old, a Registed row last synced
        // 200 seconds ago, and an Error row with 3 tries. The other rows are left out: a Registed
        // row synced 5 seconds ago, an Error row with 4 tries, one 900 minutes old, one requested
        // in the future, and a ready row synced 3 seconds ago.
        var ready = await AddAsync("Rules", "archive", requestedMinutesAgo: 5);
        var stale = await AddAsync("Rules", "archive", SyncStatus.Registed, requestedMinutesAgo: 4, syncedSecondsAgo: 200);
        var retried = await AddAsync("Others", "archive", SyncStatus.Error, requestedMinutesAgo: 3, syncedSecondsAgo: 60, tried: 3);
        await AddAsync("Rules", "archive", SyncStatus.Registed, requestedMinutesAgo: 2, syncedSecondsAgo: 5);
        await AddAsync("Rules", "archive", SyncStatus.Error, requestedMinutesAgo: 2, tried: 4);
        await AddAsync("Rules", "archive", requestedMinutesAgo: 900);
        await AddAsync("Rules", "archive", requestedMinutesAgo: -5);
        await AddAsync("Rules", "archive", requestedMinutesAgo: 2, syncedSecondsAgo: 3);

        // rows=1 returns only the oldest row, ready. Each job is named by its lower-case key and
        // carries the configured template.
        var first = await _client.GetJsonAsync("/Sync/Api/Rules/archive/GetSyncRequestAsJob?rows=1");
        Assert.Equal(new[] { ready.Id }, first["data"].Select(j => (Guid)j["id"]));
        Assert.Equal(("rules#archive", _factory.TemplateId), ((string)first["data"][0]["name"], (Guid)first["data"][0]["jobTemplateId"]));
        // ready is not returned again once taken, so the two remaining rows follow in request
        // order across both tables, stale before retried.
        var listed = await _client.GetJsonAsync("/Rules,Others/archive/GetSyncRequestAsJob?rows=10");
        Assert.Equal(new[] { stale.Id, retried.Id }, listed["data"].Select(j => (Guid)j["id"]));
        // The * table covers every table, and no qualifying row is left.
        Assert.Empty((await _client.GetJsonAsync("/Sync/Api/*/archive/GetSyncRequestAsJob?rows=10"))["data"]);
        // An unconfigured row for this target makes the wildcard query fail, and the message names
        // its key.
        await AddAsync("Unknown", "archive");
        Assert.Equal("Sync template was not configured for unknown#archive", (string)(await _client.GetJsonAsync("/Sync/Api/*/archive/GetSyncRequestAsJob"))["message"]);
    }
}
