// Stand-in for the worker program (a background-service host that runs workflow jobs; not in this code). It
// registers itself with the back end through the project's own BackgroundServiceStore (UseRemote), answers
// Ready/PutJob for the job templates of its settings, and reports each job it takes through the project's own
// JobManagerClient (Register, PushJobLog, PutJobState completed/succeeded). It does no other work.
using JALRINIX;
using JALRINIX.BackgroundService;
using JALRINIX.Station;

namespace JALRINIX.Worker
{
    public class WorkerProgram
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var section = builder.Configuration.GetSection("BackgroundService");
            builder.Services.AddBackgroundService(section).UseRemote().AddLogWriters(section.GetSection("Logging")).WriteLogToConsole();
            builder.Services.AddScoped<JobManagerClient>();
            builder.Services.AddSingleton<StandInWork>();
            builder.Services.AddHostedService(provider => provider.GetRequiredService<StandInWork>());

            var app = builder.Build();
            var work = app.Services.GetRequiredService<StandInWork>();
            app.MapGet("/BgService/Api/Ready", (Guid templateId) => work.Serves(templateId) && work.Idle
                ? new HttpResult<double> { Succeeded = true, Data = 100 }
                : new HttpResult { Succeeded = false, Message = $"Service is busying or not handle job template {templateId}." });
            app.MapPost("/BgService/Api/{id:guid}/PutJob", (Guid id, HttpRequest request) =>
            {
                var form = request.Form;
                Guid.TryParse(form["templateId"], out var templateId);
                Enum.TryParse(form["priority"], out Priority priority);
                return work.Take(new Station.Jobs.Job { Id = id, Name = form["name"], Description = form["description"], JobTemplateId = templateId, Priority = priority })
                    ? new HttpResult { Succeeded = true, Message = "Job queued" }
                    : new HttpResult { Succeeded = false, Message = $"Service is busying or not handle job template {templateId}." };
            });
            app.Run();
        }
    }
}
