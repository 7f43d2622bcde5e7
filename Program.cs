// The start of the back end: builds the web program and joins its parts (see README).
using JALRINIX.BackgroundService;
using JALRINIX.BackgroundService.Mvc;
using JALRINIX.BackgroundService.SignalR;
using JALRINIX.Station;
using JALRINIX.Station.Security;
using JALRINIX.Workflow;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = WebApplication.CreateBuilder(args);
// The SettingsFile value is resolved against the current directory, may be missing and is reloaded
// on change; it is added after the default sources, so its keys override theirs.
if (builder.Configuration["SettingsFile"] is string settingsFile)
{
    builder.Configuration.AddJsonFile(System.IO.Path.GetFullPath(settingsFile), optional: true, reloadOnChange: true);
}

builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddLocalization();

builder.Services.AddJobsFeature(builder.Configuration.GetSection("Jobs")).UseSqlServer(builder.Configuration);
builder.Services.AddScoped<IResourceAuthorizationService, ResourceAuthorizationService>();

var backgroundService = builder.Configuration.GetSection("BackgroundService");
var services = builder.Services.AddBackgroundService(backgroundService)
    .AddPrioritizedJobQueue()
    .AddJobDistributor()
    .UseDbAccess();
// GetValue<bool> gives false for a missing key, so without LogHubSupported the client branch is
// taken.
if (backgroundService.GetValue<bool>("LogHubSupported"))
{
    services.UseSignalRHub();
}
else
{
    services.UseSignalRClient();
}
services.AddSignalRBridges().SendSystemUsageToSignalR();
services.AddLogWriters(backgroundService.GetSection("Logging"))
    .WriteLogToConsole()
    .WriteLogToFile()
    .WriteLogToSignalR();

builder.Services.AddWfBaseTasks(builder.Configuration);
builder.Services.AddTransient<ITask, LocalQueueJobTask>();

// Without a KnownOrigins section the list is empty and the policy admits no origin.
var knownOrigins = builder.Configuration.GetSection("KnownOrigins").Get<string[]>() ?? new string[0];
builder.Services.AddCors(options => options.AddPolicy("knownOrigins",
    policy => policy.WithOrigins(knownOrigins).AllowAnyHeader().AllowAnyMethod().AllowCredentials()));
var mvc = builder.Services.AddControllersWithViews(options => options.Conventions.Add(new AsyncActionNameConvention())).AddNewtonsoftJson();
builder.Services.AddSignalR().AddNewtonsoftJsonProtocol();
builder.Services.AddHealthChecks().AddCheck<BridgeHealthCheck>("bridges");

// The Station2 module, after the features it depends on (HDStation2_Data, HDStation2_SqlServer).
builder.Services.AddHDStation2Data(builder.Configuration).AddHDStation2SqlServer(builder.Configuration);
var station2 = new JALRINIX.Station2.Api.Features.Startup();
// Runs before Build, while services can still be added, and receives the MVC builder kept above
// along with the services and configuration.
station2.ConfigureServices(builder.Services, mvc, builder.Configuration);

var app = builder.Build();

app.UseRouting();
// Placed after UseRouting so the CORS middleware can see the matched endpoint's metadata.
app.UseCors();
app.MapHub<LogHub>(LogHubClient.HubPath);
app.MapHealthChecks("/health");
// Takes paths whose third segment is a guid, read as id, with the action last; the route below
// takes the action third and an optional id.
app.MapControllerRoute("areaById", "{area:exists}/{controller}/{id:guid}/{action}");
app.MapControllerRoute("area", "{area:exists}/{controller}/{action}/{id?}");
// The app is passed as both of the first two arguments, after the routes above are mapped.
station2.Configure(app, app, app.Environment);
app.UseEndpoints(endpoints => { });
app.UseBgserviceApiMiddleware();
app.AddBackgroundServiceEventHandlers();

// Blocks until the host shuts down.
app.Run();

public partial class Program { }
