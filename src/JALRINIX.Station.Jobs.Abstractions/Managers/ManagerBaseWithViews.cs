/*
 * Adds to the model-and-store manager a way to build an edit view. CreateEditViewAsync makes a
 * TEditView by reflection, passing the model to its constructor, and returns it as an already
 * completed task; derived managers may override it.
 */
using JALRINIX.Data;
using JALRINIX.Station.ComponentModel;
using System;
using System.Threading.Tasks;

namespace JALRINIX.Station
{
    /// <summary>
    /// A manager that also makes the views of its model.
    /// </summary>
    public abstract class ManagerBase<TModel, TKey, TView, TEditView> : ManagerBase<TModel, TKey>
        where TModel : class
        where TView : ViewBase<TModel, TKey>
        where TEditView : ViewBase<TModel, TKey>
    {
        protected ManagerBase(IServiceProvider serviceProvider, IStore<TModel, TKey> store) : base(serviceProvider, store)
        {
        }

        public virtual Task<TEditView> CreateEditViewAsync(TModel model)
        {
            // Activator.CreateInstance needs a TEditView constructor that accepts the model. If
            // there is none, the MissingMethodException is thrown synchronously from this method,
            // not returned as a faulted task.
            return Task.FromResult((TEditView)Activator.CreateInstance(typeof(TEditView), model));
        }
    }
}
