// The start of the back end: builds the web program and joins its parts (see README).
using JALRINIX.Station.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddHttpClient();

builder.Services.AddJobsFeature(builder.Configuration.GetSection("Jobs")).UseSqlServer(builder.Configuration);
builder.Services.AddScoped<IResourceAuthorizationService, ResourceAuthorizationService>();
builder.Services.AddWfBaseTasks(builder.Configuration);

var knownOrigins = builder.Configuration.GetSection("KnownOrigins").Get<string[]>() ?? new string[0];
builder.Services.AddCors(options => options.AddPolicy("knownOrigins",
    policy => policy.WithOrigins(knownOrigins).AllowAnyHeader().AllowAnyMethod().AllowCredentials()));
builder.Services.AddControllers().AddNewtonsoftJson();

var app = builder.Build();

app.UseRouting();
app.UseCors();
app.MapControllerRoute("areaById", "{area:exists}/{controller}/{id:guid}/{action}");
app.MapControllerRoute("area", "{area:exists}/{controller}/{action}/{id?}");

app.Run();

public partial class Program { }
