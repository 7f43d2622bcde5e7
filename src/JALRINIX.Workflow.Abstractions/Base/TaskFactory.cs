/*
 * Resolves task instances by full type name, by Type, or by generic argument through the DI
 * container. Candidate task types are found by scanning loaded assemblies and are cached in
 * IMemoryCache. A name lookup first resolves the cached type by its concrete registration. If that
 * yields nothing, it falls back to instantiating every registered ITask service and matching on
 * runtime type name.
 */
using JALRINIX.Workflow.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JALRINIX.Workflow
{
    public class TaskFactory : ITaskFactory
    {
        private IServiceProvider _serviceProvider;
        private IMemoryCache _cache;
        public TaskFactory(IServiceProvider serviceProvider, IMemoryCache memoryCache)
        {
            _serviceProvider = serviceProvider;
            _cache = memoryCache;
        }
        /// <summary>
        /// Scans only assemblies already loaded whose full name starts with "JALRINIX.", and keeps
        /// every type assignable to ITask, including interfaces and abstract types.
        /// </summary>
        private IEnumerable<Type> TypesFactory(ICacheEntry entry)
        {
            List<Type> types = new List<Type>();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.StartsWith("JALRINIX."));
            foreach (var assembly in assemblies)
            {
                types.AddRange(assembly.GetTypes().Where(t => typeof(ITask).IsAssignableFrom(t)));
            }
            return types;
        }

        public ITask GetTask(string fullName)
        {
            // The cache entry gets no expiration here, so the list from the first call is reused.
            // Assemblies loaded after that call are not seen until the entry is evicted.
            var type = _cache.GetOrCreate<IEnumerable<Type>>($"{typeof(TaskFactory).FullName}.Types",
                TypesFactory).FirstOrDefault(t => t.FullName == fullName);
            // Tasks registered only as ITask, such as SuccessTask, return null from
            // GetService(type) and are found by the fallback. The fallback creates one instance of
            // every transient ITask on each such call.
            return (type != null ? GetTask(type) : null) ?? _serviceProvider.GetServices<ITask>().FirstOrDefault(t => t.GetType().FullName == fullName);
        }
        public ITask GetTask(Type type)
        {
            // Returns null both for non-task types and for task types not registered under their
            // own concrete type.
            return typeof(ITask).IsAssignableFrom(type) ? (ITask)_serviceProvider.GetService(type) : null;
        }
        public ITask GetTask<T>()
        {
            var type = typeof(T);
            return typeof(ITask).IsAssignableFrom(type) ? (ITask)_serviceProvider.GetService<T>() : null;
        }
    }
}
