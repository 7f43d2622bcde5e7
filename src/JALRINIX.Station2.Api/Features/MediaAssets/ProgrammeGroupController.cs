/*
 * Exposes programme groups, stored as ClipType rows, through the same routes and response shapes
 * as the channel endpoints. GET actions fetch one row by sync Guid or integer Id and project it to
 * a ProgrammeGroupViewModel. A POST action upserts by sync Guid unless SyncApiOptions marks the
 * API read-only.
 */
using HDStation2.Data;
using HDStation2.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using HDStation2;
using JALRINIX.Station.Sync.Api;
using JALRINIX.Station2.Features.MediaAssets;
using anonRecord = System.Collections.Generic.IDictionary<string, object>;

namespace JALRINIX.Station2.Features.MediaAssets
{
    [Area("MediaAssets"), Route("[area]/[controller]")]
    public class ProgrammeGroupController : Controller
    {
        private IClipTypeStore _store;
        private IOptionsSnapshot<SyncApiOptions> _optionAccessor;

        /// <summary>
        /// Per-request snapshot of the Readonly flag that gates UpdateOrCreateAsync.
        /// </summary>
        private bool ReadOnly => _optionAccessor.Value.Readonly;

        public ProgrammeGroupController(IClipTypeStore store, IOptionsSnapshot<SyncApiOptions> snapshot)
        {
            _store = store;
            _optionAccessor = snapshot;
        }
        [HttpGet("[action]/{id:guid}")]
        public async Task<IActionResult> ReadBySyncIdAsync(Guid id)
        {
            try
            {

                // No match yields the FirstOrDefault default as a 200 JSON body, not a not-found
                // status.
                var model = _store.Query().Where(i => i.SyncId == id)
                    .Select(a => new ProgrammeGroupViewModel(a))
                    .FirstOrDefault();

                return Json(model);
            }
            catch (Exception ex)
            {
                // Query failures return 500 with the exception wrapped in a failed
                // OperationResult.
                return StatusCode(500, OperationResult.Failed(ex).ToJsonSafetyResult());
            }
        }
        [HttpGet("[action]")]
        public async Task<IActionResult> ReadByIdAsync(int id)
        {
            try
            {

                // id comes from the query string, since this route template has no id segment.
                var model = _store.Query().Where(i => i.Id == id)
                    .Select(a => new ProgrammeGroupViewModel(a))
                    .FirstOrDefault();

                return Json(model);
            }
            catch (Exception ex)
            {
                return StatusCode(500, OperationResult.Failed(ex).ToJsonSafetyResult());
            }
        }

        [HttpPost("[action]")]
        public async Task<IActionResult> UpdateOrCreateAsync([FromBody] ProgrammeGroupViewModel model)
        {
            // Read-only mode answers with a failed result and leaves the store untouched.
            if (ReadOnly)
                return Json(OperationResult.Failed(viewMessage: "Api Readonly enabled"));

            if (ModelState.IsValid)
            {
                // The lookup compares each row's SyncId with the view model's Id.
                var existing = _store.Query().FirstOrDefault(e => e.SyncId == model.Id);
                if (existing != null)
                {
                    // The view model's Name is written to Description and its Description to
                    // ShortName. The insert below uses the same mapping, so both paths store the
                    // fields alike.
                    existing.Description = model.Name;
                    existing.ShortName = model.Description;

                    var state = await _store.UpdateAsync(existing);
                    if (state.Succeeded)
                        return Json(new OperationResult { Data = new ProgrammeGroupViewModel(existing) }.OperationSucceeded());

                    return Json(state.ToJsonSafetyResult());
                }
                else
                {
                    // An empty Guid in the request is replaced with a new one before insertion.
                    var (state, data) = await _store.AddAsync(new ClipType
                    {
                        SyncId = model.Id == Guid.Empty ? Guid.NewGuid() : model.Id,
                        Description = model.Name,
                        ShortName = model.Description,
                    });

                    if (state.Succeeded)
                        return Json(new OperationResult { Data = new ProgrammeGroupViewModel(data) }.OperationSucceeded());

                    return Json(state.ToJsonSafetyResult());
                }
            }

            // Invalid models produce a failed OperationResult in a normal JSON response.
            return Json(OperationResult.Failed(viewMessage: "Model is invalid"));
        }
    }
}
