/*
 * Generic EF Core repository for one entity type keyed by TKey, giving lookups, queries, add,
 * update and delete over a DbContext. The constructor captures the context, the current
 * HttpContext through IHttpContextAccessor, a SqlConnectionFactory built from the context's
 * connection string, a logger and an optional notification queue. Every async database call passes
 * the shared CancellationToken, which starts linked to the request-aborted token and can be
 * rebuilt by AddExternalCancellationTokens or ReplaceCancellationTokens, affecting only later
 * calls. AddAsync, UpdateAsync and DeleteAsync catch exceptions and return them in an
 * OperationResult, and each successful save calls DisableReadOnlyConnection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using System.Reflection;

namespace JALRINIX.Data
{
    /// <summary>
    /// Store base.
    /// </summary>
    public class StoreBase<TModel, TKey> : IStore<TModel, TKey>
        where TModel : class
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Provider given to the constructor, used by ServiceProvider whenever there is no current
        /// HTTP request.
        /// </summary>
        private IServiceProvider _rootServiceProvider;

        protected IServiceProvider ServiceProvider
        {
            // Prefers the request's provider so scoped services resolve per request; with no
            // accessor or no HttpContext it falls back to the root provider.
            get { return HttpContext?.RequestServices ?? _rootServiceProvider; }
        }

        public DbContext DbContext { get; set; }
        protected IHttpContextAccessor HttpContextAccessor { get; set; }
        protected HttpContext HttpContext => HttpContextAccessor?.HttpContext;
        protected IDbConnectionFactory ConnectionFactory { get; set; }
        protected INotificationQueue<DataEvent> _queue;
        /// <summary>
        /// Replaced in the constructor by a linked source; CancellationToken reads whichever source
        /// is current at call time.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        public CancellationToken CancellationToken => _cts.Token;
        protected ILogger Logger { get; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="T:JALRINIX.Data.StoreBase`2"/> class.
        /// </summary>
        /// <param name="dbContext">Database context.</param>
        /// <param name="serviceProvider">Service provider.</param>
        public StoreBase(DbContext dbContext, IServiceProvider serviceProvider)
        {
            _rootServiceProvider = serviceProvider;
            DbContext = dbContext;
            HttpContextAccessor = serviceProvider.GetService<IHttpContextAccessor>();
            // GetDbConnection()?. means a null connection string reaches the factory if the
            // context has no connection.
            ConnectionFactory = new SqlConnectionFactory(DbContext.Database.GetDbConnection()?.ConnectionString);
            
            // Links to RequestAborted so a client disconnect cancels queries; outside a request it
            // links to CancellationToken.None and this source alone never cancels.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(HttpContextAccessor?.HttpContext?.RequestAborted ?? CancellationToken.None);
            
            // Category is the runtime type, so derived stores log under their own name.
            Logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(GetType());
            // GetService returns null when no queue is registered, and NotificationChanges then
            // does nothing.
            _queue = serviceProvider.GetService<INotificationQueue<DataEvent>>();
            // Comparing with true turns a null from any missing part of the chain into false; a
            // request carrying a Referer header calls DisableReadOnlyConnection before any query
            // runs.
            if(HttpContext?.Request?.Headers?.Any(h => h.Key == "Referer") == true)
            {
                DisableReadOnlyConnection();
            }
        }
                

        /// <summary>
        /// Gets the by identifier asynchronous.
        /// </summary>
        /// <returns>The by identifier asynchronous.</returns>
        /// <param name="id">Identifier.</param>
        public virtual async Task<TModel> GetByIdAsync(TKey id)
        {
            // FindAsync returns an already tracked instance without a query if one exists,
            // otherwise queries; the result is tracked, and null when no row matches.
            return await DbContext.Set<TModel>().FindAsync(new object[] { id }, CancellationToken).ConfigureAwait(false);
        }
                

        /// <summary>
        /// Adds the asynchronous.
        /// </summary>
        /// <returns>The asynchronous.</returns>
        /// <param name="entity">Entity.</param>
        public virtual async Task<(OperationResult, TModel)> AddAsync(TModel entity)
        {
            try
            {
                // entry.Entity is the instance passed in, and after SaveChanges it carries
                // store-generated values such as identity keys.
                EntityEntry<TModel> entry = DbContext.Add(entity);
                await DbContext.SaveChangesAsync(CancellationToken).ConfigureAwait(false);
                // Reached only after SaveChanges succeeded, so a failed save leaves the connection
                // factory as it was.
                DisableReadOnlyConnection();
                return (OperationResult.Success, entry.Entity);
            }
            catch (DbUpdateConcurrencyException ex)
            {
                return (OperationResult.Failed(ex), default(TModel));
            }
            catch(Exception ex)
            {
                return (OperationResult.Failed(ex), default(TModel));
            }
        }
                

        /// <summary>
        /// Updates the asynchronous.
        /// </summary>
        /// <returns>The asynchronous.</returns>
        /// <param name="entity">Entity.</param>
        public virtual async Task<OperationResult> UpdateAsync(TModel entity)
        {
            try
            {
                // Update attaches a detached entity and marks it Modified, so every mapped column
                // is written, not just the changed ones.
                DbContext.Update(entity);
                await DbContext.SaveChangesAsync(CancellationToken).ConfigureAwait(false);
                DisableReadOnlyConnection();
                return OperationResult.Success;
            }
            catch(Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }
               

        /// <summary>
        /// Deletes the by identifier asynchronous.
        /// </summary>
        /// <returns>The by identifier asynchronous.</returns>
        /// <param name="id">Identifier.</param>
        public virtual async Task<OperationResult> DeleteByIdAsync(TKey id)
        {
            // The lookup sits outside any try, so an exception from GetByIdAsync reaches the
            // caller instead of becoming an OperationResult.
            var entity = await GetByIdAsync(id);
            if(entity != null)
            {
                return await DeleteAsync(entity).ConfigureAwait(false);
            }
            else
            {
                // A missing entity counts as success; the message lets a caller tell it apart from
                // a real delete.
                var result = OperationResult.Success;
                result.Message = "The object was not found";
                return result;
            }
        }
                

        /// <summary>
        /// Deletes the asynchronous.
        /// </summary>
        /// <returns>The asynchronous.</returns>
        /// <param name="entity">Entity.</param>
        public virtual async Task<OperationResult> DeleteAsync(TModel entity)
        {
            try
            {
                DbContext.Remove(entity);
                await DbContext.SaveChangesAsync(CancellationToken).ConfigureAwait(false);
                DisableReadOnlyConnection();
                return OperationResult.Success;
            }
            catch(Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }
                

        /// <summary>
        /// Reads the by identifier asynchronous.
        /// </summary>
        /// <returns>The by identifier asynchronous.</returns>
        /// <param name="id">Identifier.</param>
        public virtual async Task<TModel> ReadByIdAsync(TKey id)
        {
            // CreatePredicate is built twice, once to test for null and once for the query; when
            // no key member can be found it falls back to the tracked FindAsync path.
            if(CreatePredicate(id) != null)
            {
                // AsNoTracking returns a detached instance, so edits to it are saved only if it is
                // passed to UpdateAsync.
                return await DbContext.Set<TModel>().AsNoTracking().Where(CreatePredicate(id)).FirstOrDefaultAsync(CancellationToken).ConfigureAwait(false);
            }
            else
            {
                return await GetByIdAsync(id);
            }
        }
               

        /// <summary>
        /// Builds x =&gt; x.Key == value by trying a member named Id, then the first public
        /// property with KeyAttribute, then TypeName plus Id; for a type Order with neither of the
        /// first two it uses OrderId. If no member is found, Expression.Equal gets a null operand
        /// and throws, and if the member type differs from TKey it also throws; both are caught and
        /// give null.
        /// </summary>
        protected virtual Expression<Func<TModel, bool>> CreatePredicate(TKey value)
        {
            try
            {
                var parameter = Expression.Parameter(typeof(TModel));
                MemberExpression property = null;
                try
                {
                    // PropertyOrField throws ArgumentException when the member is absent; it is
                    // swallowed so the next strategy runs.
                    property = Expression.PropertyOrField(parameter, "Id");
                }
                catch
                {

                }
                if (property == null)
                {
                    try
                    {
                        // Only the first KeyAttribute property is used, so with a composite key
                        // the predicate compares a single part.
                        var keyProperty = typeof(TModel).GetProperties().Where(p => p.HasCustomAttribute<KeyAttribute>()).FirstOrDefault()?.Name;
                        if (keyProperty != null)
                        {
                            property = Expression.PropertyOrField(parameter, keyProperty);
                        }
                    }
                    catch
                    {

                    }

                }
                if (property == null)
                {
                    try
                    {
                        property = Expression.PropertyOrField(parameter, $"{typeof(TModel).Name}Id");
                    }
                    catch
                    {

                    }

                }

                // The constant is typed TKey, so the member type must match TKey exactly for Equal
                // to succeed.
                return Expression.Lambda<Func<TModel, bool>>(Expression.Equal(property, Expression.Constant(value)), parameter);
            }
            catch(Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Query this instance.
        /// </summary>
        public virtual IQueryable<TModel> Query() => DbContext.Set<TModel>();

        /// <summary>
        /// Finds the first async.
        /// </summary>
        /// <returns>The first async.</returns>
        /// <param name="predicate">Predicate.</param>
        public virtual async Task<TModel> FindAsync(Expression<Func<TModel, bool>> predicate)
        {
            // Goes through the virtual Query, so an override that filters the set applies here
            // too; returns null when nothing matches.
            return await Query().Where(predicate).FirstOrDefaultAsync(CancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Finds all async.
        /// </summary>
        /// <returns>The all async.</returns>
        /// <param name="predicate">Predicate.</param>
        public virtual async Task<IEnumerable<TModel>> FindAllAsync(Expression<Func<TModel, bool>> predicate)
        {
            // Materialises all matches into a list, which is empty when nothing matches.
            return await Query().Where(predicate).ToListAsync(CancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<IEnumerable<T>> GetResultAsync<T>(IQueryable<T> query)
        {
            // Runs any query under this store's token; the query needs an EF provider that
            // supports async enumeration, otherwise ToListAsync throws.
            return await query.ToListAsync(CancellationToken).ConfigureAwait(false);
        }

        public virtual void DisableReadOnlyConnection()
        {
            ConnectionFactory?.DisableReadOnly();
        }

        public virtual IStore<TModel, TKey> AddExternalCancellationTokens(params CancellationToken[] tokens)
        {
            // RequestAborted is a struct, so this nullable is null only when there is no accessor
            // or no current HttpContext.
            var httpCancel = HttpContextAccessor?.HttpContext?.RequestAborted;
            if (httpCancel != null)
            {
                // The request token goes first, followed by the caller's tokens.
                tokens = new[] { httpCancel.Value }.Concat(tokens).ToArray();
            }

            // The new source replaces the old one, so tokens from earlier calls stop applying; the
            // request token survives only because it is re-added above.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(tokens);
            return this;
        }

        public virtual IStore<TModel, TKey> ReplaceCancellationTokens(params CancellationToken[] tokens)
        {
            // Unlike AddExternalCancellationTokens, the request-aborted token is not added, so a
            // client disconnect no longer cancels later calls.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(tokens);
            return this;
        }

        /// <summary>
        /// Queues one event per audit entry and does nothing when the queue is absent or the
        /// entries are null or empty.
        /// </summary>
        protected virtual void NotificationChanges(IEnumerable<AuditInfo> auditEntries, DataEvent dataEvent = null)
        {
            try
            {
                if(_queue != null && auditEntries != null && auditEntries.Any())
                {
                    // With no event given, each entry is reported as DataEvents.Modified.
                    dataEvent = dataEvent ?? DataEvents.Modified;

                    foreach(var audit in auditEntries)
                    {
                        // Any exception while queueing is swallowed by the catch below, so a
                        // notification failure never fails the data operation, though entries
                        // after the failing one are not queued.
                        _queue.Queue(dataEvent.Create(audit));
                    }
                }
            }
            catch(Exception)
            {
           
            }
        }
    }
}
