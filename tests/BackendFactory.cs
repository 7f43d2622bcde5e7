/*
 * Starts the backend Program under WebApplicationFactory on Kestrel at a free loopback port. Its
 * settings point the databases, settings file and logs into a new temp folder and make the host
 * its own background-service server. Tests add entries to Settings before the host starts. Scope
 * then gives them a DI scope whose HttpContext carries a test user with the chosen role.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace JALRINIX.Backend.Tests;

/// <summary>
/// The program as it starts, served on a loopback port, on its own settings file, log folder and SQLite files
/// (the SQL Server stand-in) in a new folder.
/// </summary>
public class BackendFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Each factory gets its own folder, so tests running side by side do not share files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("backend-").FullName;
    public Dictionary<string, string> Settings { get; } = new();
    public Guid ServerId { get; } = Guid.NewGuid();
    public int Port { get; } = FreePort();
    public string Url => $"http://127.0.0.1:{Port}";

    public BackendFactory()
    {
        // Writes an empty JSON object so the file named by SettingsFile exists from the start.
        File.WriteAllText(Path.Combine(Folder, "settings.json"), "{}");
        // Listens on the same port that Url reports, which the settings below use as endpoints.
        UseKestrel(options => options.Listen(IPAddress.Loopback, Port));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Jobs", $"Database={Path.Combine(Folder, "jobs")}");
        builder.UseSetting("ConnectionStrings:Station2", $"Database={Path.Combine(Folder, "station2")}");
        builder.UseSetting("SettingsFile", Path.Combine(Folder, "settings.json"));
        // The service id and both endpoints below point at this host's own URL, so the backend
        // registers with and calls itself.
        builder.UseSetting("BackgroundService:ServiceId", ServerId.ToString());
        builder.UseSetting("BackgroundService:SelfEndpoint", Url);
        builder.UseSetting("BackgroundService:ServerEndpoint", Url);
        builder.UseSetting("BackgroundService:HeartbeatInterval", "00:00:01");
        builder.UseSetting("BackgroundService:Logging:File:LogsDir", Path.Combine(Folder, "logs"));
        // A one-second heartbeat and schedule keep background work quick enough for tests.
        builder.UseSetting("BackgroundService:File:Services:0:Options:Scheduled:Interval", "00:00:01");
        // Applied last, so Settings entries override the values above. They are read when the host
        // is built, so add them before the first Scope or Services call.
        foreach (var setting in Settings)
        {
            builder.UseSetting(setting.Key, setting.Value);
        }
    }

    /// <summary>
    /// Binds port 0 so the OS picks an unused port, reads that port, then releases it for Kestrel.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A scope whose caller is the given user (an administrator unless said otherwise).</summary>
    public IServiceScope Scope(string role = "administrators")
    {
        StartServer();
        var scope = Services.CreateScope();
        // Sets the accessor's context so code reading the current user, such as authorization,
        // sees a user named tester with the given role claim. The role defaults to administrators.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "tester"), new Claim(ClaimTypes.Role, role) }, "test"))
        };
        return scope;
    }
}
