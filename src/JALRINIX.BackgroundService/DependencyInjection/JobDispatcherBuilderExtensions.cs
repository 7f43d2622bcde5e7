/*
 * Registers job queues, the job distributor services and the job manager clients on the builder's
 * service collection, and returns the same builder so the calls can be chained. Queues are
 * registered as transient, so each resolve yields a fresh queue, and the pool that holds them is a
 * singleton. The two client methods use TryAddScoped, so whichever of AddJobDistributor or
 * AddNotManagedJobClient runs first decides the IJobManagerClient.
 */
using JALRINIX.BackgroundService;
using System;
using JALRINIX.BackgroundService.Server;
using JALRINIX.Station.Jobs;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class JobDispatcherBuilderExtensions
    {
        /// <summary>
        /// Job queue type
        /// </summary>
        public static readonly Guid JobDispatcherType = Guid.NewGuid();

        /// <summary>
        /// Add queue with pending priority
        /// </summary>
        /// <param name="builder"></param>
        /// <returns></returns>
        public static IBackgroundServiceBuilder AddPendingJobQueue(this IBackgroundServiceBuilder builder)
        {
            // Transient, so each GetOrCreate call on the pool builds a separate queue instance for
            // a new type id.
            builder.Services.AddTransient<IJobQueue<Job>, PendingJobQueue<Job>>();
            builder.Services.AddSingleton<JobQueuePool<IJobQueue<Job>, Job>>();
            return builder;
        }


        public static IBackgroundServiceBuilder AddPrioritizedJobQueue(this IBackgroundServiceBuilder builder)
        {
            // If both queue methods are called, the container resolves the last registration, so
            // the later call decides the queue type.
            builder.Services.AddTransient<IJobQueue<Job>, PrioritizedJobQueue<Job>>();
            builder.Services.AddSingleton<JobQueuePool<IJobQueue<Job>, Job>>();
            return builder;
        }


        /// <summary>
        /// Distribute jobs,  Same as Job Manager, normally for centralized management
        /// </summary>
        /// <param name="builder"></param>
        /// <returns></returns>
        public static IBackgroundServiceBuilder AddJobDistributor(this IBackgroundServiceBuilder builder)
        {
            builder.Services.AddScoped<IJobInvoker<Job>, JobDistributionInvoker>();
            builder.Services.AddTransient<IBackgroundService, JobDistributorService>();
            builder.Services.AddTransient<IBackgroundService, JobQueryService>();
            // Registers only if no IJobManagerClient exists yet, so an earlier
            // AddNotManagedJobClient keeps its client.
            builder.Services.TryAddScoped<IJobManagerClient, DispatchJobManagerClient>();
            return builder;
        }

        public static IBackgroundServiceBuilder AddNotManagedJobClient(this IBackgroundServiceBuilder builder)
        {
            builder.Services.TryAddScoped<IJobManagerClient, NotManagedJobClient>();
            return builder;
        }
    }
}
