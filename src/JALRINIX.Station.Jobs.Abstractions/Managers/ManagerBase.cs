/*
 * Base for managers that read and write one model type through an IStore, checking writes first
 * with an IResourceAuthorizationService when one is registered. AddAsync and UpdateAsync authorize
 * with Create or Update; on failure they return the authorization result without touching the
 * store, otherwise they pass on the store's result as it stands. Queries are not authorized here.
 */
using JALRINIX.Data;
using JALRINIX.Station.ComponentModel;
using JALRINIX.Station.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.Station
{
    /// <summary>
    /// Base of the managers: reads and writes a model through its store, and asks the
    /// <see cref="IResourceAuthorizationService"/> before an operation.
    /// </summary>
    public abstract class ManagerBase<TModel, TKey> where TModel : class
    {
        protected IServiceProvider ServiceProvider { get; }
        protected IStore<TModel, TKey> Store { get; }

        /// <summary>
        /// The store comes from the container; GetService gives null when none is registered, and
        /// Store then stays null.
        /// </summary>
        protected ManagerBase(IServiceProvider serviceProvider)
            : this(serviceProvider, serviceProvider.GetService<IStore<TModel, TKey>>())
        {
        }

        protected ManagerBase(IServiceProvider serviceProvider, IStore<TModel, TKey> store)
        {
            ServiceProvider = serviceProvider;
            Store = store;
        }

        /// <summary>
        /// filterText and includeDisabled are not used by this method; it returns the store's whole
        /// query.
        /// </summary>
        public virtual async Task<IQueryable<TModel>> QueryAsync(string filterText = null, bool includeDisabled = false)
        {
            await Task.CompletedTask;
            return Store.Query();
        }

        public virtual async Task<(OperationResult, TModel)> AddAsync(TModel model)
        {
            var auth = await AuthorizeAsync(model, Operations.Create);
            if (!auth.Succeeded)
            {
                // The model slot is null whenever authorization fails.
                return (auth, null);
            }
            return await Store.AddAsync(model);
        }

        public virtual async Task<OperationResult> UpdateAsync(TModel model)
        {
            var auth = await AuthorizeAsync(model, Operations.Update);
            if (!auth.Succeeded)
            {
                return auth;
            }
            return await Store.UpdateAsync(model);
        }

        protected async Task<OperationResult> AuthorizeAsync(TModel model, IAuthorizationRequirement operation)
        {
            // Resolved on every call; when no service is registered, every operation is allowed.
            var service = ServiceProvider.GetService<IResourceAuthorizationService>();
            return service is null ? OperationResult.Success : await service.AuthorizeAsync(operation, model);
        }
    }
}
