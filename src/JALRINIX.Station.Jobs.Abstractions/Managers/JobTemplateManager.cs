/*
 * Manages job templates: it builds their edit views and applies whole-record, design-only or
 * data-only updates, clones, and filtered queries. Every write path checks authorization before it
 * touches the store. UpdateDataAsync, UpdateDesignAsync and CloneAsync load the stored template by
 * id first, then check the Update or Create operation against that loaded record. Any exception
 * inside those three, including the "not found" case, is caught and returned as a failed
 * OperationResult, so callers get a result rather than an exception.
 */
using JALRINIX.Station.ComponentModel;
using JALRINIX.Station.Jobs.Models;
using JALRINIX.Station.Jobs.Stores;
using JALRINIX.Station.Security;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs
{
    public class JobTemplateManager : ManagerBase<JobTemplate, Guid, JobTemplateViewModel, JobTemplateEditViewModel>
    {
        /// <summary>
        /// Kept as the template-specific store interface so the partial-update methods (details,
        /// design, serialized data) can be called; the base class sees it only as a generic store.
        /// </summary>
        IJobTemplateStore _store;
        IJobTypeStore _jobTypeStore;
        public JobTemplateManager(IServiceProvider serviceProvider, IJobTemplateStore store, IJobTypeStore jobTypeStore)
            : base(serviceProvider, store)
        {
            _store = store;
            _jobTypeStore = jobTypeStore;
        }

        /// <summary>
        /// Fills the base edit view with the select options for the job type dropdown. Each job
        /// type becomes one option, with its name as the text and its Guid as a string as the
        /// value.
        /// </summary>
        public async override Task<JobTemplateEditViewModel> CreateEditViewAsync(JobTemplate model)
        {
            var viewModel = await base.CreateEditViewAsync(model);

            var query = _jobTypeStore.Query().Select(t => new ValueOption
            {
                Text = t.Name,
                Value = t.Id.ToString(),
            });

            // JobTypes is the list that the JobTypeId select on the edit view model reads its
            // options from.
            viewModel.JobTypes = await _jobTypeStore.GetResultAsync(query);

            return viewModel;
        }

        /// <summary>
        /// Replaces the base update. A failed authorization result is returned as is, and only the
        /// store's details update runs, so fields outside that update stay untouched.
        /// </summary>
        public async override Task<OperationResult> UpdateAsync(JobTemplate model)
        {
            var auth = await AuthorizeAsync(model, Operations.Update);
            if (!auth.Succeeded)
            {
                return auth;
            }

            return await _store.UpdateDetailsAsync(model);
        }

        /// <summary>
        /// Stores new serialized data for one template. The caller gets a failed result for a
        /// missing id, a denied update or a store exception, and never an exception.
        /// </summary>
        public async Task<OperationResult> UpdateDataAsync(Guid id, string data)
        {
            try
            {
                var model = await _store.GetByIdAsync(id);
                if (model == null)
                {
                    throw new Exception($"Job template not found");
                }

                var auth = await AuthorizeAsync(model, Operations.Update);
                if (!auth.Succeeded)
                {
                    return auth;
                }

                return await _store.UpdateSerializedDataAsync(model, data);
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }

        /// <summary>
        /// Copies exactly four fields (name, description, parameters, serialized data) from the
        /// incoming entity onto the stored template. The entity's Id, JobTypeId and flags are
        /// ignored, and authorization is judged on the stored record, not on the incoming one.
        /// </summary>
        public async Task<OperationResult> UpdateDesignAsync(Guid id, JobTemplate entity)
        {
            try
            {
                var model = await _store.GetByIdAsync(id);
                if (model == null)
                {
                    throw new Exception($"Job template not found");
                }

                var auth = await AuthorizeAsync(model, Operations.Update);
                if (!auth.Succeeded)
                {
                    return auth;
                }

                model.Name = entity.Name;
                model.Description = entity.Description;
                model.Parameters = entity.Parameters;
                model.SerializedData = entity.SerializedData;

                return await _store.UpdateDesignAsync(model);
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }

        /// <summary>
        /// Makes a new template from an existing one. A null or empty name or description falls
        /// back to the source's value, so CloneAsync(id, "", null) yields a copy with the same name
        /// and description. No Id is set on the clone, and the result tuple comes straight from
        /// AddAsync.
        /// </summary>
        public async Task<(OperationResult operation, JobTemplate clone)> CloneAsync(Guid id, string name, string description)
        {
            try
            {
                var model = await _store.ReadByIdAsync(id);
                if (model == null)
                {
                    throw new Exception($"Job template not found");
                }

                // Cloning counts as creating, so the Create operation is checked, with the source
                // template as the resource.
                var auth = await AuthorizeAsync(model, Operations.Create);
                if (!auth.Succeeded)
                {
                    return (auth, null);
                }

                var clone = new JobTemplate
                {
                    Name = !string.IsNullOrEmpty(name) ? name : model.Name,
                    Description = !string.IsNullOrEmpty(description) ? description : model.Description,
                    JobTypeId = model.JobTypeId,
                    Parameters = model.Parameters,
                    SerializedData = model.SerializedData
                };
                return await AddAsync(clone);
            }
            catch (Exception ex)
            {
                return (OperationResult.Failed(ex), null);
            }
        }

        /// <summary>
        /// Only templates that are both enabled and flagged for manual runs qualify as executable.
        /// </summary>
        public async Task<IEnumerable<JobTemplate>> GetExecutableJobTemplatesAsync()
        {
            return await Store.FindAllAsync(t => !t.Disabled && t.ManualEnabled);
        }

        /// <summary>
        /// Builds a deferred query, so nothing runs against the store until it is enumerated. For
        /// example, filterText "backup" with includeDisabled false matches enabled templates whose
        /// Name or Description contains "backup". A null or empty filter matches every template
        /// that passes the disabled check.
        /// </summary>
        public async override Task<IQueryable<JobTemplate>> QueryAsync(string filterText = null, bool includeDisabled = false)
        {
            await Task.CompletedTask;
            return Store.Query()
                .Where(t => (includeDisabled || !t.Disabled)
                && (string.IsNullOrEmpty(filterText)
                || t.Name.Contains(filterText)
                || t.Description.Contains(filterText)));
        }
    }
}
