/*
 * Defines template persistence with separate design, details and serialized-data updates, plus an
 * untracked query for read-only use.
 */
using JALRINIX.Data;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs.Stores
{
    public interface IJobTemplateStore : IStore<JobTemplate, Guid>
    {
        Task<OperationResult> UpdateSerializedDataAsync(JobTemplate template, string data);

        Task<OperationResult> UpdateDesignAsync(JobTemplate entity);
        Task<OperationResult> UpdateDetailsAsync(JobTemplate entity);

        IQueryable<JobTemplate> QueryAsNoTracking();
    }
}
