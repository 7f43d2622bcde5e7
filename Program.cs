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

var knownOrigins = builder.Configuration.GetSection("KnownOrigins").Get<string[]>() ?? new string[0];
builder.Services.AddCors(options => options.AddPolicy("knownOrigins",
    policy => policy.WithOrigins(knownOrigins).AllowAnyHeader().AllowAnyMethod().AllowCredentials()));
builder.Services.AddControllers(options => options.Conventions.Add(new AsyncActionNameConvention())).AddNewtonsoftJson();
builder.Services.AddSignalR().AddNewtonsoftJsonProtocol();
builder.Services.AddHealthChecks().AddCheck<BridgeHealthCheck>("bridges");

var app = builder.Build();

app.UseRouting();
app.UseCors();
app.MapHub<LogHub>(ServiceClient1.HubPath);
app.MapHealthChecks("/health");
app.MapControllerRoute("areaById", "{area:exists}/{controller}/{id:guid}/{action}");
app.MapControllerRoute("area", "{area:exists}/{controller}/{action}/{id?}");
app.UseEndpoints(endpoints => { });
app.UseBgserviceApiMiddleware();
app.AddBackgroundServiceEventHandlers();

app.Run();

public partial class Program { }
