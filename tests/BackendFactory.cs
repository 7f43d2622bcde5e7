using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace JALRINIX.Backend.Tests;

/// <summary>
/// The program as it starts, on its own SQLite files (the SQL Server stand-in) in a new folder.
/// </summary>
public class BackendFactory : WebApplicationFactory<Program>
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("backend-").FullName;
    public Dictionary<string, string> Settings { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Jobs", $"Database={Path.Combine(Folder, "jobs")}");
        foreach (var setting in Settings)
        {
            builder.UseSetting(setting.Key, setting.Value);
        }
    }

    /// <summary>A scope whose caller is the given user (an administrator unless said otherwise).</summary>
    public IServiceScope Scope(string role = "administrators")
    {
        var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "tester"), new Claim(ClaimTypes.Role, role) }, "test"))
        };
        return scope;
    }
}
