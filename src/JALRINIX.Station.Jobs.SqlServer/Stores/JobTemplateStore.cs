/*
 * Reads and saves JobTemplate rows, and the overridden Query always loads the JobType navigation.
 * The id lookups and QueryAsNoTracking are built on that query. The three update methods write
 * different column sets: only SerializedData, the whole entity, or everything except
 * SerializedData and Parameters. Each update saves at once and returns any exception as a failed
 * OperationResult instead of throwing it.
 */
using JALRINIX.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs.Stores
{
    public class JobTemplateStore : StoreBase<JobTemplate, Guid>, IJobTemplateStore
    {
        public JobTemplateStore(BackgroundServiceDbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }

        public override IQueryable<JobTemplate> Query()
        {
            return base.Query().Include(t => t.JobType);
        }

        /// <summary>
        /// The result is not tracked, so it is only for reading. A null result means no template
        /// has this id.
        /// </summary>
        public override Task<JobTemplate> ReadByIdAsync(Guid id)
        {
            return Query().AsNoTracking().FirstOrDefaultAsync(j => j.Id == id);
        }

        /// <summary>
        /// The result is tracked, so changes made to the returned template are written by a later
        /// SaveChangesAsync on the same context.
        /// </summary>
        public override Task<JobTemplate> GetByIdAsync(Guid id)
        {
            return Query().FirstOrDefaultAsync(j => j.Id == id);
        }


        public async Task<OperationResult> UpdateSerializedDataAsync(JobTemplate template, string data)
        {
            try
            {
                template.SerializedData = data;
                // Marks just this column as modified, so the save writes it even when change
                // detection would not notice the assignment.
                DbContext.Entry(template).Property(e => e.SerializedData).IsModified = true;
                await DbContext.SaveChangesAsync(CancellationToken);
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }

        public async Task<OperationResult> UpdateDesignAsync(JobTemplate entity)
        {
            try
            {
                DbContext.Update(entity);
                await DbContext.SaveChangesAsync(CancellationToken);
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }

        public async Task<OperationResult> UpdateDetailsAsync(JobTemplate entity)
        {
            try
            {
                var entry = DbContext.Update(entity);
                // Update marks every property as modified. These two are then excluded, so a
                // details edit keeps the stored design data and parameters.
                entry.Property(e => e.SerializedData).IsModified = false;
                entry.Property(e => e.Parameters).IsModified = false;
                await DbContext.SaveChangesAsync(CancellationToken);
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }

        public IQueryable<JobTemplate> QueryAsNoTracking()
        {
            return Query().AsNoTracking();
        }
    }
}
