/*
 * Provides data access for Service rows, their ServiceJobTemplate links and ServiceEventLog
 * entries. Lookups load the links together with their Service and, in one case, JobTemplate
 * navigations. Changes to LastOnline, Disabled and event data go straight to the database through
 * raw SQL that uses the configured schema and bypasses the change tracker. SaveJobTemplatesAsync
 * reconciles a service's links inside a transaction. Most methods catch exceptions and return a
 * failed OperationResult, paired with null data where they return a tuple.
 */
using JALRINIX.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs.Stores
{
    public class ServiceStore : StoreBase<Service, Guid>, IServiceStore
    {
        /// <summary>
        /// Taken from the options snapshot when the store is built. Its Schema is prefixed to the
        /// table name in each raw SQL statement.
        /// </summary>
        private BackgroundServiceSqlStoreOptions _options;
        public ServiceStore(BackgroundServiceDbContext dbContext, IServiceProvider serviceProvider, IOptionsSnapshot<BackgroundServiceSqlStoreOptions> options) : base(dbContext, serviceProvider)
        {
            _options = options.Value;
        }

        public async Task<(OperationResult operation, Service service, IEnumerable<ServiceJobTemplate> templates)> GetServiceAndTemplatesByIdAsync(Guid id)
        {
            try
            {
                var service = await DbContext.Set<Service>().FirstOrDefaultAsync(s => s.Id == id);
                if (service == null)
                {
                    // Thrown only to reach the catch below, so a missing service comes back as a
                    // failed result with a null service and null templates.
                    throw new Exception("Service not found");
                }
                var serviceJobTemplates = await DbContext.Set<ServiceJobTemplate>().Include(t => t.Service).Include(t => t.JobTemplate).Where(t => t.ServiceId == id).ToListAsync();
                return (OperationResult.Success, service, serviceJobTemplates);
            }
            catch (Exception ex)
            {
                return (OperationResult.Failed(ex), null, null);
            }

        }
        public async Task<(OperationResult operation, IEnumerable<Service> services)> GetServicesByTemplateAsync(Guid templateId)
        {
            try
            {
                // Keeps links where both the link and its service are enabled. After loading, each
                // service's ServiceJobTemplates is replaced by a one-element list holding just
                // this template's link, so the caller sees that link's settings. Results are
                // sorted with the highest Powerful first, so values 3, 1 and 5 come back as 5, 3,
                // 1.
                var jobServices = (await DbContext.Set<ServiceJobTemplate>().Include(t => t.Service).Where(t => t.JobTemplateId == templateId && t.Disabled == false && t.Service.Disabled == false).ToListAsync())
                    .Select(st =>
                    {
                        st.Service.ServiceJobTemplates = new List<ServiceJobTemplate> { st };
                        return st.Service;
                    }).OrderByDescending(s => s.Powerful)
                    .ToArray();
                return (OperationResult.Success, jobServices);
            }
            catch (Exception ex)
            {
                return (OperationResult.Failed(ex), null);
            }
        }
        public async Task<(OperationResult operation, IEnumerable<Service> services)> GetAvailableServicesByTemplateAsync(Guid templateId)
        {
            try
            {
                // Has the same shape as GetServicesByTemplateAsync, but filters the service side
                // on IsAvailable instead of Disabled.
                var jobServices = (await DbContext.Set<ServiceJobTemplate>()
                    .Include(t => t.Service)
                    .Where(t => t.JobTemplateId == templateId && t.Disabled == false && (t.Service.IsAvailable))
                    .ToListAsync()
                    )
                    .Select(st =>
                    {
                        st.Service.ServiceJobTemplates = new List<ServiceJobTemplate> { st };
                        return st.Service;
                    }).OrderByDescending(s => s.Powerful)
                    .ToArray();
                return (OperationResult.Success, jobServices);
            }
            catch (Exception ex)
            {
                return (OperationResult.Failed(ex), null);
            }
        }

        public async Task<OperationResult> ReportOnlineAsync(Guid id)
        {
            try
            {
                // Sets LastOnline to the database server's current time, not the application's
                // clock. The raw update skips the change tracker, so a Service already tracked by
                // this context keeps its old value.
                int rows = await DbContext.Database.ExecuteSqlRawAsync("Update " + _options.Schema + ".[Service] set LastOnline=SYSDATETIMEOFFSET()where Id=@id", new Microsoft.Data.SqlClient.SqlParameter("@id", id));
                // Zero rows means no service has this id. The exception is caught below and
                // returned as a failed result.
                if (rows == 0)
                {
                    throw new Exception($"{rows} rows affected");
                }
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }

        public async Task<OperationResult> SaveJobTemplatesAsync(Guid id, IEnumerable<ServiceJobTemplate> serviceJobTemplates)
        {
            try
            {

                // A null collection means the service keeps no links, so all of its existing
                // ServiceJobTemplate rows are deleted.
                if (serviceJobTemplates == null)
                {
                    // If an exception occurs before Commit, disposing the transaction rolls it
                    // back.
                    using var transaction = DbContext.Database.BeginTransaction();
                    try
                    {
                        var checkedServiceJobTemplates = DbContext.Set<ServiceJobTemplate>().Where(m => m.ServiceId == id);
                        DbContext.RemoveRange(checkedServiceJobTemplates);
                        await DbContext.SaveChangesAsync();
                        transaction.Commit();
                        return OperationResult.Success;
                    }
                    catch (Exception ex)
                    {

                        return OperationResult.Failed(ex);
                    }
                }
                else
                {
                    using var transaction = DbContext.Database.BeginTransaction();
                    try
                    {
                        // This is a deferred query, evaluated against the stored rows before
                        // SaveChangesAsync runs. Links are matched by JobTemplateId: with stored A
                        // and B and incoming B and C, A is removed, C is added and B is updated
                        // from the incoming object.
                        var existingTemplates = DbContext.Set<ServiceJobTemplate>().Where(t => t.ServiceId == id);
                        var newTemplateIds = serviceJobTemplates?.Select(st => st.JobTemplateId)?.ToArray();
                        DbContext.RemoveRange(existingTemplates.Where(t => !newTemplateIds.Contains(t.JobTemplateId)));
                        DbContext.AddRange(serviceJobTemplates.Where(t => !existingTemplates.Select(st => st.JobTemplateId).Contains(t.JobTemplateId)));
                        // UpdateRange marks every property of the matching incoming links as
                        // modified, so their values overwrite the stored rows.
                        DbContext.UpdateRange(serviceJobTemplates.Where(t => existingTemplates.Select(st => st.JobTemplateId).Contains(t.JobTemplateId)));
                        await DbContext.SaveChangesAsync();
                        transaction.Commit();
                        return OperationResult.Success;
                    }
                    catch (Exception ex)
                    {
                        return OperationResult.Failed(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }

        public async Task<OperationResult> UpdateDisabledAsync(Guid id, bool disabled)
        {
            try
            {
                // Follows the same pattern as ReportOnlineAsync: a direct update of one column,
                // with zero affected rows treated as not found.
                int rows = await DbContext.Database.ExecuteSqlRawAsync("Update " + _options.Schema + ".[Service] set Disabled=@disabled where Id=@id", new Microsoft.Data.SqlClient.SqlParameter("@id", id), new Microsoft.Data.SqlClient.SqlParameter("@disabled", disabled));
                if (rows == 0)
                {
                    throw new Exception($"{rows} rows affected");
                }
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }

        public async Task<OperationResult> AddEventsAsync(IEnumerable<ServiceEventLog> eventLogs)
        {
            try
            {
                // All entries are written in one SaveChangesAsync call, so a failure on any entry
                // leaves none of them saved.
                await DbContext.AddRangeAsync(eventLogs);
                await DbContext.SaveChangesAsync(CancellationToken);
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }
        public IQueryable<ServiceEventLog> QueryEvents(Guid id)
        {
            // Returns an unexecuted query, so callers can add paging, ordering or further filters
            // before it runs.
            return DbContext.Set<ServiceEventLog>().Where(e => e.ServiceId == id);
        }

        public Task<ServiceEventLog> ReadEventAsync(Guid id)
        {
            // FindAsync checks the context's tracked entities before querying the database, and
            // yields null when no event has this id.
            return DbContext.Set<ServiceEventLog>().FindAsync(id).AsTask();
        }


        public async Task<OperationResult> UpdateEventDataAsync(Guid id, string data)
        {
            try
            {
                // Writes Data directly, bypassing the change tracker. Zero affected rows means no
                // event has this id.
                int rows = await DbContext.Database.ExecuteSqlRawAsync("Update " + _options.Schema + ".[ServiceEventLog] set Data=@data where Id=@id", new Microsoft.Data.SqlClient.SqlParameter("@id", id), new Microsoft.Data.SqlClient.SqlParameter("@data", data));
                if (rows == 0)
                {
                    throw new Exception($"{rows} rows affected");
                }
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }

        public override async Task<OperationResult> UpdateAsync(Service entity)
        {
            try
            {
                // Loads the tracked stored row and copies only these six fields onto it, so every
                // other column keeps its stored value.
                var service = await DbContext.Set<Service>().FirstOrDefaultAsync(s => s.Id == entity.Id);
                if (service != null)
                {
                    service.Name = entity.Name;
                    service.Description = entity.Description;
                    service.EndPoint = entity.EndPoint;
                    service.Disabled = entity.Disabled;
                    service.Powerful = entity.Powerful;
                    service.ServiceProviderId = entity.ServiceProviderId;
                    DbContext.Update(service);
                    await DbContext.SaveChangesAsync(CancellationToken);
                }
                // A missing service yields a failed result with a message and no exception, unlike
                // the not-found handling in GetServiceAndTemplatesByIdAsync.
                return service != null ? OperationResult.Success : OperationResult.Failed(null, "Service not found");
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }
    }
}
