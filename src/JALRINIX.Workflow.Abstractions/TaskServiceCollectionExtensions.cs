/*
 * Registers the built-in tasks and TaskFactory with the DI container, all as transient, so each
 * resolution yields a new instance. The five tasks are registered under ITask, so resolving all
 * ITask services returns one of each.
 */
using JALRINIX.Workflow;
using JALRINIX.Workflow.Tasks;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class TaskServiceCollectionExtensions
    {
        public static IServiceCollection AddWfBaseTasks(this IServiceCollection services, IConfigurationRoot Configs)
        {
            services.AddTransient<ITask, SuccessTask>();
            services.AddTransient<ITask, PendingTask>();
            services.AddTransient<ITask, ProcessingTask>();
            services.AddTransient<ITask, ConsoleReadLineTask>();
            services.AddTransient<ITask, JsonConvertTask>();
            // This second registration lets TaskFactory.GetTask(Type) resolve JsonConvertTask by
            // its concrete type. The other tasks are reachable only through the ITask
            // registrations.
            services.AddTransient<JsonConvertTask>();
            services.AddTransient<ITaskFactory, JALRINIX.Workflow.TaskFactory>();

            return services;
        }
    }
}
