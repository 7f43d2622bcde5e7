/*
 * MediaFactory seeds Station2 rows once and shares them between the tests in the class. Its
 * settings add a default thumbnail NAS and path, two extended columns and a lowres file type. Each
 * test awaits ClipAsync before using seeded rows, then calls the media-asset and Station2
 * endpoints over HTTP and checks how clips, files, NASes and checks map to channels, programmes,
 * contents and assets. The read-only test builds its own BackendFactory instead.
 */
using HDStation2;
using HDStation2.Data;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALRINIX.Backend.Tests;

/// <summary>The program on Station2 data: NASes, file types, a channel, a programme, clips, their files, a story and
/// an approval check.</summary>
public class MediaFactory : QuietFactory
{
    /// <summary>
    /// Holds the seeding task, so the first ClipAsync call starts seeding and later calls await the
    /// same task and get the same clip.
    /// </summary>
    private Task<Infortape> _seeded;

    public MediaFactory()
    {
        // NAS 1 and the "th" path are used for thumbnails; the thumbnail asset's path asserted
        // later is nas1's home with "th".
        Settings["JALRINIX:Station2:Data:ThumbnailDefaultNasId"] = "1";
        Settings["JALRINIX:Station2:Data:ThumbnailDataPath"] = "th";
        // The Code and Comment columns are what ends up in a content's serializedProperties JSON.
        Settings["ExtendedColumns:0"] = "Code";
        Settings["ExtendedColumns:1"] = "Comment";
        // File type 4 is listed as lowres, and the asset test expects it with an assetType that
        // differs from types 1 and 3.
        Settings["JALRINIX:Station2:Data:LowresFileTypes:0"] = "4";
    }

    public Task<Infortape> ClipAsync() => _seeded ??= SeedAsync();

    private async Task<Infortape> SeedAsync()
    {
        // Seeding uses its own scope, which is disposed once the rows are saved.
        using var scope = Scope();
        var db = scope.ServiceProvider.GetRequiredService<Station2DbContext>();
        db.AddRange(new Nas { NasId = 1, Name = "nas1", HomeDir = "http://nas1/media", UncHome = "//nas1/media", LowresDir = "low", HighresDir = "high" },
            new Nas { NasId = 2, Name = "nas2", HomeDir = "http://nas2/media", UncHome = "//nas2/media", LowresDir = "/low", HighresDir = "high" },
            new InfortapeFileType { Id = 1, Name = "highres", DataPath = "hi" }, new InfortapeFileType { Id = 3, Name = "preview", DataPath = "lo" }, new InfortapeFileType { Id = 4, Name = "proxy", DataPath = "px" },
            new InfortapeFileType { Id = 5, Name = "xml", DataPath = "/xml" }, new InfortapeFileType { Id = 6, Name = "thumbnail", DataPath = "th" });
        var sector = new Sector { ExternalCode = "VTV1", Name = "Channel one" };
        var type = new ClipType { ShortName = "NEWS", Description = "News" };
        var programme = new MasterClip { ShortName = "EVE NEWS", Name = "Evening news", ExternalCode = "EVE", Sector = sector, ClipType = type };
        var clip = new Infortape
        {
            Code = "C001", Name = "Clip one", Description = "first", MasterClip = programme, NasId = 1, FileName = "c001.mxf", HdClip = "c001.mp4", NasIdPreview = 2,
            Thumbnail = "c001.jpg", FileSize = 1000, TcIn = "00:00:10:00", TcOut = "00:01:10:00", CreateDate = new DateTime(2026, 1, 1), Comment = "seen"
        };
        // A second clip shares the code C001, which the filter and sort tests rely on.
        db.AddRange(clip, new Infortape { Code = "C001", Name = "Clip again", CreateDate = new DateTime(2026, 1, 2) }, new Infortape { Code = "C003", Name = "Clip three", CreateDate = new DateTime(2026, 1, 3) });
        // This first save assigns clip.IdClip, which the file, story and check rows below need.
        await db.SaveChangesAsync();
        // Its node key "sx" is the name the censored-info endpoints are queried by.
        var work = new NodeWork { NodeKey = "sx", NodeWorkName = "Censor SX", ConditionsWait = 0, ConditionsDone = 2 };
        db.AddRange(new InfortapeFile { IdClip = clip.IdClip, FileType = 4, FileName = "c001-low.mp4", NasId = 3 },
            new Story { Title = "Story one", Content = "text", MediaId = clip.IdClip },
            new NodeWorkCheck { PostId = clip.IdClip, NodeWork = work, CheckStatus = 2, Comment = "ok", Checker = new Checker { UserName = "alice" } });
        await db.SaveChangesAsync();
        return clip;
    }
}

/// <summary>The Station2 media-asset APIs over HTTP.</summary>
public class MediaAssetsTests : IClassFixture<MediaFactory>
{
    private readonly MediaFactory _factory;
    private readonly HttpClient _client;

    public MediaAssetsTests(MediaFactory factory)
    {
        _factory = factory;
        _client = factory.Client();
    }

    [Fact]
    public async Task Channels_and_programme_groups_are_created_updated_and_read()
    {
        // Without an Id, UpdateOrCreate creates a channel and returns its new id. With that Id it
        // updates the same channel.
        var channel = (await _client.PostJsonAsync("/MediaAssets/Channel/UpdateOrCreate", new { Code = "CH2", Name = "Two" }))["data"];
        var id = (Guid)channel["id"];
        Assert.Equal("Second", (string)(await _client.PostJsonAsync("/MediaAssets/Channel/UpdateOrCreate", new { Id = id, Code = "CH2", Name = "Second" }))["data"]["name"]);
        Assert.Equal("Second", (string)(await _client.GetJsonAsync($"/MediaAssets/Channel/ReadBySyncId/{id}"))["name"]);
        Assert.Equal(id, (Guid)(await _client.GetJsonAsync("/MediaAssets/Channel/ReadByCode?code=CH2"))["id"]);
        var syncId = Guid.NewGuid();
        // An Id that matches nothing creates the channel under that very id instead of being
        // refused. The same holds for programme groups.
        Assert.Equal(syncId, (Guid)(await _client.PostJsonAsync("/MediaAssets/Channel/UpdateOrCreate", new { Id = syncId, Code = "CH3", Name = "Three" }))["data"]["id"]);
        Assert.Equal(syncId, (Guid)(await _client.PostJsonAsync("/MediaAssets/ProgrammeGroup/UpdateOrCreate", new { Id = syncId, Name = "Music" }))["data"]["id"]);

        var group = (await _client.PostJsonAsync("/MediaAssets/ProgrammeGroup/UpdateOrCreate", new { Name = "Sport", Description = "SPT" }))["data"];
        await _client.PostJsonAsync("/MediaAssets/ProgrammeGroup/UpdateOrCreate", new { Id = (Guid)group["id"], Name = "Sports", Description = "SPT" });
        Assert.Equal("Sports", (string)(await _client.GetJsonAsync($"/MediaAssets/ProgrammeGroup/ReadBySyncId/{group["id"]}"))["name"]);
    }

    [Fact]
    public async Task Programmes_are_created_and_read_with_a_unique_code_of_letters_digits_and_underscores()
    {
        var clip = await _factory.ClipAsync();
        var channelId = (Guid)(await _client.GetJsonAsync("/MediaAssets/Channel/ReadByCode?code=VTV1"))["id"];
        // The channel is found through the seeded sector's code, and the created programme returns
        // the channel's name.
        var created = (await _client.PostJsonAsync("/MediaAssets/Programme/UpdateOrCreate", new { Code = "EVE NEWS", Name = "Late news", Channel = new { Id = channelId } }))["data"];
        Assert.Equal("Channel one", (string)created["channel"]["name"]);

        var read = await _client.GetJsonAsync($"/MediaAssets/Programme/ReadBySyncId/{created["id"]}");
        // The code is read back with non-alphanumeric characters turned into underscores and "_"
        // plus the masterClipId appended: "EVE NEWS" becomes "EVE_NEWS_<id>".
        Assert.Equal($"EVE_NEWS_{created["masterClipId"]}", (string)read["code"]);
        var first = await _client.GetJsonAsync($"/MediaAssets/Programme/ReadById?id={clip.MasterClipId}");
        Assert.Equal($"EVE_NEWS_{clip.MasterClipId}", (string)first["code"]);
        // ReadByCode matches the external code "EVE", not the short name.
        Assert.Equal("Evening news", (string)(await _client.GetJsonAsync("/MediaAssets/Programme/ReadByCode?code=EVE"))["name"]);

        await _client.PostJsonAsync("/MediaAssets/Programme/UpdateOrCreate", new { Id = (Guid)created["id"], Code = "L-N/1", Name = "Late news" });
        // After the update, "L-N/1" reads back as "L_N_1".
        Assert.Equal("L_N_1", (string)(await _client.GetJsonAsync($"/MediaAssets/Programme/ReadBySyncId/{created["id"]}"))["code"]);
        var noChannel = (await _client.PostJsonAsync("/MediaAssets/Programme/UpdateOrCreate", new { Code = "NOCH", Name = "No channel" }))["data"];
        // A programme saved without a channel reads back with channel set to null.
        Assert.Equal(JTokenType.Null, (await _client.GetJsonAsync($"/MediaAssets/Programme/ReadBySyncId/{noChannel["id"]}"))["channel"].Type);
        var noCode = (await _client.PostJsonAsync("/MediaAssets/Programme/UpdateOrCreate", new { Name = "No code" }))["data"];
        Assert.Equal("No code", (string)(await _client.GetJsonAsync($"/MediaAssets/Programme/ReadById?id={noCode["masterClipId"]}"))["name"]);
        var syncId = Guid.NewGuid();
        await _client.PostJsonAsync("/MediaAssets/Programme/UpdateOrCreate", new { Id = syncId, Code = "SYNCED", Name = "Synced" });
        Assert.Equal(syncId, (Guid)(await _client.GetJsonAsync("/MediaAssets/Programme/ReadByCode?code=SYNCED"))["id"]);
    }

    [Fact]
    public async Task Contents_are_listed_paged_and_sorted_read_with_their_properties_and_censored_info_and_created()
    {
        var clip = await _factory.ClipAsync();
        Assert.Contains("<h1>Contents</h1>", await _client.GetStringAsync("/MediaAssets/Content/Index"));
        // Total counts every matching row, not only the ones on the page, so it is at least the
        // three seeded clips.
        var page = await _client.GetJsonAsync("/MediaAssets/Content/Read?page=2&pageSize=2&sort=Name-desc");
        Assert.True((int)page["total"] >= 3);
        // Filters take the form Field~op~'value'. Two clips have code C001, and sorting by name
        // ascending with a page size of 1 returns "Clip again".
        Assert.Equal("Clip again", (string)(await _client.GetJsonAsync("/MediaAssets/Content/Read?page=1&pageSize=1&sort=Name-asc&filter=Code~eq~'C001'"))["data"][0]["name"]);
        // ~and~ and ~or~ can be grouped in parentheses. C003 and "Clip one" match, which gives 2.
        Assert.Equal(2, (int)(await _client.GetJsonAsync("/MediaAssets/Content/Read?filter=Name~startswith~'Clip'~and~(Code~eq~'C003'~or~Name~eq~'Clip one')"))["total"]);
        // Sorts are chained with ~: code descending puts C003 first, then the two C001 clips by
        // name ascending. The "C00" prefix leaves out C010, which another test creates.
        Assert.Equal(new[] { "Clip three", "Clip again", "Clip one" }, (await _client.GetJsonAsync("/MediaAssets/Content/Read?filter=Code~startswith~'C00'&sort=Code-desc~Name-asc"))["data"].Select(c => (string)c["name"]));
        Assert.Equal("Clip three", (string)(await _client.GetJsonAsync("/MediaAssets/Content/Read?filterText=three"))["data"].Single()["name"]);
        // An unknown sort field gives a 500 whose JSON body has no stackTrace.
        var failing = await _client.GetAsync("/MediaAssets/Content/Read?sort=Unknown-asc");
        Assert.Equal((System.Net.HttpStatusCode.InternalServerError, null), (failing.StatusCode, JToken.Parse(await failing.Content.ReadAsStringAsync())["stackTrace"]));

        var read = (await _client.GetJsonAsync($"/MediaAssets/Content/ReadBySyncId/{clip.SyncId}"))["data"];
        // A content's code is the clip code plus "_" and IdClip.
        Assert.Equal($"C001_{clip.IdClip}", (string)read["code"]);
        Assert.Equal("{\"Code\":\"C001\",\"Comment\":\"seen\"}", (string)read["serializedProperties"]);
        Assert.Equal(1, (int)read["status"]);
        Assert.Equal("Story one", (string)(await _client.GetJsonAsync($"/MediaAssets/Content/ReadInfotapeBySyncId/{clip.SyncId}"))["data"]["newsTitle"]);
        Assert.Equal(clip.SyncId, (Guid)(await _client.GetJsonAsync($"/MediaAssets/Content/ReadById?id={clip.IdClip}"))["data"]["id"]);
        Assert.Equal("Clip three", (string)(await _client.GetJsonAsync("/MediaAssets/Content/ReadByCode?code=C003"))["data"]["name"]);
        Assert.False((bool)(await _client.GetJsonAsync("/MediaAssets/Content/ReadByCode?code=none"))["succeeded"]);

        // The censored info is asked for by the node key "sx" and maps the check's node-work name,
        // checker, comment and state.
        var censored = (await _client.GetJsonAsync($"/MediaAssets/Content/GetCensoredInfo?id={clip.IdClip}&names=sx"))["data"].Single();
        Assert.Equal(("Censor SX", "alice", "ok", 3), ((string)censored["name"], (string)censored["userName"], (string)censored["note"], (int)censored["state"]));
        Assert.Equal("sx", (string)(await _client.GetJsonAsync($"/MediaAssets/Content/GetCensoredNodeKeyInfo?id={clip.IdClip}"))["data"].Single()["key"]);

        var programmeId = (Guid)(await _client.GetJsonAsync($"/MediaAssets/Programme/ReadById?id={clip.MasterClipId}"))["id"];
        var contentId = Guid.NewGuid();
        var created = await _client.PostJsonAsync("/MediaAssets/Content/UpdateOrCreate", new { Id = contentId, Code = "C010", Name = "New clip", ProgrammeId = programmeId, CreatedDate = DateTimeOffset.Now });
        // When no tcIn is given, it comes back as "00:00:00.00", and the supplied Id becomes the
        // content id.
        Assert.Equal(("00:00:00.00", contentId), ((string)created["data"]["tcIn"], (Guid)created["data"]["id"]));
        await _client.PostJsonAsync("/MediaAssets/Content/UpdateOrCreate", new { Id = (Guid)created["data"]["id"], Code = "C010", Name = "Renamed" });
        Assert.Equal("Renamed", (string)(await _client.GetJsonAsync("/MediaAssets/Content/ReadByCode?code=C010"))["data"]["name"]);
        // A content without a programme is refused with this message.
        Assert.Equal("Programme couldnot be found", (string)(await _client.PostJsonAsync("/MediaAssets/Content/UpdateOrCreate", new { Code = "C011", Name = "x" }))["message"]);
    }

    [Fact]
    public async Task Assets_split_lowres_and_highres_by_file_type_fall_back_to_the_clip_and_take_the_duration_of_the_timecodes()
    {
        var clip = await _factory.ClipAsync();
        // Repeating the types key passes several file types at once.
        var assets = (await _client.GetJsonAsync($"/MediaAssets/Asset/GetAssetsBySyncId?id={clip.SyncId}&types=1&types=3&types=6&types=4"))["data"];
        var highres = assets.Single(a => (int)a["fileType"] == 1);
        // The highres row comes from the clip's own FileName, NasId and FileSize. Its timecodes
        // are 60 s apart, and 60040 is the duration expected for them.
        Assert.Equal(("c001.mxf", 2, 1000L, 60040.0), ((string)highres["fileName"], (int)highres["assetType"], (long)highres["fileSize"], (double)highres["duration"]));
        // Endpoints are the NAS home and its UNC home, each joined with the highres folder.
        Assert.Equal(new[] { "http://nas1/media/high", "//nas1/media/high" }, highres["locationEndPoints"].Select(e => (string)e["path"]));
        Assert.Equal(2, (int)assets.Single(a => (int)a["fileType"] == 3)["assetType"]);
        var lowres = assets.Single(a => (int)a["fileType"] == 4);
        // The lowres asset comes from the InfortapeFile row of type 4, not from the clip, and has
        // no duration.
        Assert.Equal(("c001-low.mp4", 1, 0.0), ((string)lowres["fileName"], (int)lowres["assetType"], (double)lowres["duration"]));
        Assert.Equal(4, lowres["locationEndPoints"].Count());
        // The thumbnail path uses nas1 and "th", as set in the factory.
        Assert.Equal("http://nas1/media/th", (string)assets.Single(a => (int)a["fileType"] == 6)["locationEndPoints"][0]["path"]);
        Assert.False((bool)(await _client.GetJsonAsync($"/MediaAssets/Asset/GetAssetsBySyncId?id={Guid.NewGuid()}"))["succeeded"]);
        // The clip has no file of type 5, so that query returns no assets.
        Assert.Empty((await _client.GetJsonAsync($"/MediaAssets/Asset/GetAssetsBySyncId?id={clip.SyncId}&types=5"))["data"]);

        Assert.Equal(new[] { "http://nas2/media/low", "//nas2/media/low" }, (await _client.GetJsonAsync("/MediaAssets/Asset/GetEndpoints?id=2&assetType=Lowres"))["data"].Select(e => (string)e["path"]));
        Assert.Equal("//nas1/media/xml", (string)(await _client.GetJsonAsync("/MediaAssets/Asset/GetEndpointsV2?id=1&assetTypeId=5"))["data"][1]["path"]);
        // Relies on the seeded story having id 1.
        Assert.Equal(clip.SyncId, (Guid)(await _client.GetJsonAsync($"/MediaAssets/Asset/GetStory?newsId=1"))["contentId"]);
        Assert.Equal("Story one", (string)(await _client.GetJsonAsync($"/MediaAssets/Asset/GetStoryByMedia?idClip={clip.IdClip}"))["title"]);
    }

    [Fact]
    public async Task Asset_files_and_evidence_are_updated_or_created_with_the_clip_and_its_logs()
    {
        await _factory.ClipAsync();
        var clip = (await _client.GetJsonAsync("/MediaAssets/Content/ReadByCode?code=C003"))["data"];
        // externalId carries the clip's IdClip, which the Station2 routes take.
        var (syncId, idClip) = ((Guid)clip["id"], (long)clip["externalId"]);
        var created = await _client.PostJsonAsync("/MediaAssets/Asset/UpdateOrCreate", new { ContentId = syncId, FileType = 1, FileName = "c003-v2.mxf", NasId = 2 });
        Assert.True((bool)created["succeeded"], (string)created["message"]);
        // The second put of type 1 replaces the first: the clip's FileName and NasId follow it,
        // and one file of that type remains.
        await _client.PostJsonAsync("/MediaAssets/Asset/UpdateOrCreate", new { ContentId = syncId, FileType = 1, FileName = "c003-v3.mxf", NasId = 2 });
        var tape = await _client.GetJsonAsync($"/Station2/Infortape/{idClip}/GetInfortape");
        Assert.Equal(("c003-v3.mxf", 2), ((string)tape["fileName"], (int)tape["nasId"]));
        Assert.Single(await _client.GetJsonAsync($"/Station2/Infortape/{idClip}/GetInfortapeFiles?types=1"));
        // A request without ContentId is refused before any file is touched.
        Assert.Equal("ContentId is required", (string)(await _client.PostJsonAsync("/MediaAssets/Asset/UpdateOrCreate", new { FileType = 1 }))["message"]);

        var evidence = await _client.PostJsonAsync("/MediaAssets/Asset/UpdateEvidence", new
        {
            ContentId = syncId, PreviewFileName = "c003-ev.mp4", PreviewNasId = 1, XmlFileName = "c003.xml", XmlNasId = 1, ApprovedChecksum = "abc", Metadata = "meta",
            CensoredInfo = new { Name = "sx", UserName = "bob", Note = "fine" }
        });
        Assert.True((bool)evidence["succeeded"], (string)evidence["message"]);
        // The evidence call writes the preview as a type 3 file and the xml as a type 5 file. Both
        // are on NAS 1, so files[0] has nas1 whichever file comes first.
        var files = await _client.GetJsonAsync($"/Station2/Infortape/{idClip}/GetInfortapeFiles?types=3&types=5");
        Assert.Equal(new[] { "c003-ev.mp4", "c003.xml" }, files.Select(f => (string)f["fileName"]).OrderBy(f => f));
        Assert.Equal("nas1", (string)files[0]["nass"][0]["name"]);
        using var scope = _factory.Scope();
        var db = scope.ServiceProvider.GetRequiredService<Station2DbContext>();
        // Two log rows are written: one for the censored-info update and one named by the check.
        Assert.Equal(new[] { "Update censored info", "sx" }, db.Set<InfortapeLog>().Where(l => l.InfortapeId == idClip).Select(l => l.Action).ToArray());
        // ApprovedChecksum is stored as given, Metadata goes to Comment and the preview file name
        // to HdClip.
        Assert.Equal(("abc", "meta", "c003-ev.mp4"), db.Set<Infortape>().Where(i => i.IdClip == idClip).Select(i => ValueTuple.Create(i.ApprovedChecksum, i.Comment, i.HdClip)).Single());
    }

    [Fact]
    public async Task Station2_master_clips_sectors_and_infortapes_are_read_and_updated_or_created()
    {
        var clip = await _factory.ClipAsync();
        var sector = await _client.GetJsonAsync("/Station2/Sector/ReadByCode?code=VTV1");
        Assert.Equal("Channel one", (string)(await _client.GetJsonAsync($"/Station2/Sector/ReadBySyncId/{sector["syncId"]}"))["name"]);
        // The sector is matched by SyncId and renamed in place.
        Assert.Equal("VTV One", (string)(await _client.PostJsonAsync("/Station2/Sector/UpdateOrCreate", new { SyncId = (Guid)sector["syncId"], ExternalCode = "VTV1", Name = "VTV One" }))["data"]["name"]);
        var newSector = (await _client.PostJsonAsync("/Station2/Sector/UpdateOrCreate", new { SyncId = Guid.NewGuid(), ExternalCode = "S9", Name = "Nine" }))["data"];

        var master = await _client.GetJsonAsync($"/Station2/MasterClip/ReadById?id={clip.MasterClipId}");
        Assert.Equal("EVE", (string)(await _client.GetJsonAsync("/Station2/MasterClip/ReadByCode?code=EVE"))["externalCode"]);
        // Giving the new sector's id moves the master clip there, as both the reply and a fresh
        // read show.
        var moved = await _client.PostJsonAsync("/Station2/MasterClip/UpdateOrCreate", new { SyncId = (Guid)master["syncId"], ExternalCode = "EVE", Name = "Evening news", ShortName = "EVE NEWS", SectorId = (int)newSector["id"] });
        Assert.Equal((int)newSector["id"], (int)moved["data"]["sectorId"]);
        Assert.Equal((int)newSector["id"], (int)(await _client.GetJsonAsync($"/Station2/MasterClip/ReadBySyncId/{master["syncId"]}"))["sectorId"]);

        var syncId = Guid.NewGuid();
        var tape = (await _client.PostJsonAsync("/Station2/Infortape/UpdateOrCreate", new { SyncId = syncId, Code = "S2", Name = "Station2 clip", Section = 1 }))["data"];
        // A second call with the same SyncId updates the clip's name.
        Assert.Equal("Renamed clip", (string)(await _client.PostJsonAsync("/Station2/Infortape/UpdateOrCreate", new { SyncId = syncId, Code = "S2", Name = "Renamed clip" }))["data"]["name"]);
        // The file is added through the MediaAssets route and then edited through the Station2
        // route, using the same JSON row it was read as.
        await _client.PostJsonAsync("/MediaAssets/Asset/UpdateOrCreate", new { ContentId = syncId, FileType = 5, FileName = "s2.xml", NasId = 2 });
        var file = (await _client.GetJsonAsync($"/Station2/Infortape/{tape["idClip"]}/GetInfortapeFiles"))[0];
        file["fileName"] = "renamed.xml";
        Assert.True((bool)(await _client.PostJsonAsync("/Station2/Infortape/UpdateFiles", new[] { file }))["succeeded"]);
        Assert.Equal("renamed.xml", (string)(await _client.GetJsonAsync($"/Station2/Infortape/GetInfortapeFile?fileId={file["id"]}"))["fileName"]);
        Assert.Equal("nas2", (string)(await _client.GetJsonAsync("/Station2/Infortape/GetNas?nasId=2"))["name"]);
    }

    [Fact]
    public async Task Updates_are_refused_when_the_API_is_read_only()
    {
        // A separate factory is used, and the read-only setting must be in place before Client()
        // starts its server. await using disposes the factory at the end of the test.
        await using var factory = new BackendFactory();
        factory.Settings["JALRINIX:Station2:ApiOptions:Readonly"] = "true";
        var client = factory.Client();
        Assert.Equal(JTokenType.Null, (await client.GetJsonAsync("/Station2/Infortape/Test"))["file"].Type);
        foreach (var url in new[] { "/MediaAssets/Channel", "/MediaAssets/ProgrammeGroup", "/MediaAssets/Programme", "/MediaAssets/Content", "/MediaAssets/Asset", "/Station2/MasterClip", "/Station2/Sector", "/Station2/Infortape" }
            .Select(c => c + "/UpdateOrCreate").Append("/MediaAssets/Asset/UpdateEvidence").Append("/Station2/Infortape/UpdateFiles"))
        {
            // Every update route is sent the same small body, and each must be refused.
            var refused = await client.PostJsonAsync(url, new { Name = "x" });
            Assert.False((bool)refused["succeeded"]);
            // Some routes put the reason in message and others in viewMessage, so whichever is
            // present is compared.
            Assert.Equal("Api Readonly enabled", (string)refused["message"] ?? (string)refused["viewMessage"]);
        }
    }
}
