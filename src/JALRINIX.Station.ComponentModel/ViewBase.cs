using System;
using System.Linq;

namespace JALRINIX.Station.ComponentModel
{
    /// <summary>
    /// A view of a model: made from the model's properties of the same name, and turned back into a model.
    /// </summary>
    public abstract class ViewBase<TModel, TKey> where TModel : class
    {
        public TKey Id { get; set; }

        protected ViewBase() { }

        protected ViewBase(TModel model)
        {
            // A null model leaves every property at its default.
            if (model == null) return;
            // Includes Id and the subclass's properties; read-only ones are skipped.
            foreach (var target in GetType().GetProperties().Where(p => p.CanWrite))
            {
                var source = typeof(TModel).GetProperty(target.Name);
                // Only same-named properties with a fitting type are copied; others, and ones the
                // model lacks, keep their defaults.
                if (source != null && source.CanRead && target.PropertyType.IsAssignableFrom(source.PropertyType))
                {
                    target.SetValue(this, source.GetValue(model));
                }
            }
        }

        public abstract TModel ToModel();
    }
}
