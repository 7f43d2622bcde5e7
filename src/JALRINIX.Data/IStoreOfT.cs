/*
 * Generic store contract over a model type and its key: lookups by id, adds, updates and deletes
 * that report an OperationResult, LINQ queries and predicate searches. The cancellation-token
 * methods return the store, so they can be chained before an operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace JALRINIX.Data
{
    public interface IStore<TModel, TKey> : IStore
    {
        Task<TModel> GetByIdAsync(TKey id);
        Task<TModel> ReadByIdAsync(TKey id);
        /// <summary>
        /// Returns the operation result together with the model instance.
        /// </summary>
        Task<(OperationResult, TModel)> AddAsync(TModel entity);
        Task<OperationResult> UpdateAsync(TModel entity);
        Task<OperationResult> DeleteByIdAsync(TKey id);
        Task<OperationResult> DeleteAsync(TModel entity);
        IQueryable<TModel> Query();
        Task<TModel> FindAsync(Expression<Func<TModel, bool>> predicate);
        Task<IEnumerable<TModel>> FindAllAsync(Expression<Func<TModel, bool>> predicate);
        Task<IEnumerable<T>> GetResultAsync<T>(IQueryable<T> query);
        IStore<TModel, TKey> AddExternalCancellationTokens(params CancellationToken[] tokens);
        IStore<TModel, TKey> ReplaceCancellationTokens(params CancellationToken[] tokens);
    }
}
