// Stand-in for the worker program: takes one job at a time and reports it to the back end as done.
using System.Threading.Channels;
using JALRINIX.BackgroundService;
using JALRINIX.Station.Jobs;
using Microsoft.Extensions.Options;

namespace JALRINIX.Worker
{
    public class StandInWork : Microsoft.Extensions.Hosting.BackgroundService
    {
        private readonly Channel<Job> _jobs = Channel.CreateBounded<Job>(1);
        private readonly IServiceProvider _provider;
        private readonly IOptionsMonitor<BackgroundServiceFileStoreOptions> _store;
        private readonly IOptionsMonitor<BackgroundServiceOptions> _options;
        private int _busy;

        public StandInWork(IServiceProvider provider, IOptionsMonitor<BackgroundServiceFileStoreOptions> store, IOptionsMonitor<BackgroundServiceOptions> options)
        {
            _provider = provider;
            _store = store;
            _options = options;
        }

        public bool Idle => _busy == 0;

        public bool Serves(Guid templateId) => _store.CurrentValue.Services.Any(s => s.TemplateId == templateId);

        public bool Take(Job job)
        {
            if (!Serves(job.JobTemplateId ?? Guid.Empty) || Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                return false;
            }
            if (_jobs.Writer.TryWrite(job))
            {
                return true;
            }
            Interlocked.Exchange(ref _busy, 0);
            return false;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await foreach (var job in _jobs.Reader.ReadAllAsync(stoppingToken))
            {
                try
                {
                    using var scope = _provider.CreateScope();
                    var client = scope.ServiceProvider.GetRequiredService<JobManagerClient>();
                    var (registered, _) = await client.RegisteringAsync(job, _options.CurrentValue.ServiceId);
                    if (registered.Succeeded)
                    {
                        await client.PutJobLogAsync(job.Id, JobState.Empty, JobStatus.InProgress, $"{_options.CurrentValue.ServiceName} took job {job.Name}");
                        await client.PutJobStateAsync(job.Id, JobState.Succeeded, JobStatus.Completed, $"{_options.CurrentValue.ServiceName} finished job {job.Name}");
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _busy, 0);
                }
            }
        }
    }
}
