/*
 * Serves Infortape clips, their files and the NAS entries those files sit on, and writes clip and
 * file changes back through the stores. NAS ids are bit flags: a file's NasId can carry several
 * bits, and a NAS matches when its id shares at least one bit with it. Write actions first check
 * the Readonly option from SyncApiOptions and answer with a failed OperationResult instead of
 * throwing. Reads return the stored objects as they are, with each file's Nass filled in from the
 * NAS store.
 */
using System.Linq;
using System.Linq.Expressions;
using JALRINIX;
using JALRINIX.Data;
using JALRINIX.Station.Sync.Api;
using HDStation2.Data;
using Kendo.Mvc.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace HDStation2.Services.Api
{
    [Area("Station2")]
    public class InfortapeController : Controller
    {
        private readonly IInfortapeFileStore _fileStore;
        private readonly INasStore _nasStore;
        private readonly IInfortapeStore _infortapeStore;
        private IOptionsSnapshot<SyncApiOptions> _optionAccessor;

        /// <summary>
        /// Read on every access from a per-request options snapshot, so each request sees the
        /// Readonly setting that was current when it began.
        /// </summary>
        private bool ReadOnly => _optionAccessor.Value.Readonly;

        public InfortapeController(IInfortapeFileStore fileStore, 
            INasStore nasStore, 
            IInfortapeStore infortapeStore,
            IOptionsSnapshot<SyncApiOptions> snapshot)
        {
            _fileStore = fileStore;
            _nasStore = nasStore;
            _infortapeStore = infortapeStore;
            _optionAccessor = snapshot;
        }


        #region ASYNC FEATURES


        /// <summary>
        ///  simple test 
        /// </summary>
        public async Task<IActionResult> TestAsync()
        {
            // Takes the clip with the highest IdClip that has a NAS set. If there is none,
            // infortape is null and the next query returns the first file of any clip.
            Infortape infortape = _infortapeStore.Query().Where(t => t.NasId > 0).OrderByDescending(t => t.IdClip).FirstOrDefault();
            InfortapeFile file = _fileStore.Query().FirstOrDefault(f => infortape == null || f.IdClip == infortape.IdClip);
            var nass = file != null ? await _nasStore.FindAllAsync(n => (n.NasId & file.NasId) > 0) : null;

            return new ObjectResult(new
            {
                infortape,
                file,
                nass
            });
        }

        /// <summary>
        /// Gets the Infortape.
        /// </summary>
        /// <param name="id">ID of the Infortape</param>
        [HttpGet("[area]/[controller]/{id:long}/[action]")]
        public async Task<IActionResult> GetInfortapeAsync(long id)
        {
            var infortape = await _infortapeStore.FindAsync(i => i.IdClip == id);
            return new ObjectResult(infortape);
        }


        /// <summary>
        /// Gets the infortape files by function
        /// </summary>
        /// <param name="id">ID of the Infortape</param>
        /// <param name="types">file function types </param>
        [HttpGet("[area]/[controller]/{id:long}/[action]")]
        public async Task<IActionResult> GetInfortapeFilesAsync(long id,int [] types)
        {
            // A null or empty types array returns every file of the clip. Otherwise a file with no
            // FileType is left out.
            var files = await _fileStore.FindAllAsync(i => i.IdClip == id && (types == null || types.Length == 0 || (i.FileType.HasValue && types.Contains(i.FileType.Value))));
            if (files.Any())
            {
                // ORs all file masks together so one query fetches every NAS needed. For example,
                // files with NasId 1 and 4 give 5, which matches any NAS holding bit 1 or bit 4.
                int nasId = 0;
                foreach (var f in files)
                {
                    nasId |= f.NasId ?? 0;
                }
                
                var nass = await _nasStore.FindAllAsync(n => (n.NasId & nasId) > 0);
                foreach (var f in files)
                {
                    // Because & binds tighter than ??, this reads as (n.NasId & f.NasId) ?? 0. A
                    // file with no NasId gets an empty array, and a file with 4 gets only the NAS
                    // entries sharing bit 4.
                    f.Nass = nass.Where(n => (n.NasId & f.NasId ?? 0) > 0).ToArray();
                }
            }
          

            return new ObjectResult(files);
        }

        [HttpGet]
        public async Task<IActionResult> GetInfortapeFileAsync(long fileId)
        {
            var file = await _fileStore.FindAsync(i => i.Id == fileId);
            if (file != null)
            {
                var nass = await _nasStore.FindAllAsync(n => (n.NasId & file.NasId) > 0);
                file.Nass = nass.ToArray();
            }

            return new ObjectResult(file);
        }

        [HttpPost]
        public async Task<IActionResult> UpdateFilesAsync([FromBody] InfortapeFile[] files)
        {
            if (ReadOnly)
            {
                return new ObjectResult(OperationResult.Failed(null, "Api Readonly enabled"));
            }
            try
            {
                await _fileStore.UpdateRangeAsync(files);
                return new ObjectResult(OperationResult.Success);
            }
            catch (Exception ex)
            {
                // Any store exception becomes a failed OperationResult in the response body rather
                // than an unhandled error.
                return new ObjectResult(OperationResult.Failed(ex, null).ToJsonSafetyResult());
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetNasAsync(long nasId)
        {
            // Returns a NAS whose id shares any bit with nasId, not only an exact id match.
            var nas = await _nasStore.FindAsync(i => (i.NasId & nasId) > 0);
            return new ObjectResult(nas);
        }

        /// <summary>
        /// Updates or create the infortape
        /// </summary>
        /// <param name="model">The Infortape values to insert or update</param>
        [HttpPost("[area]/[controller]/[action]")]
        public async Task<IActionResult> UpdateOrCreateAsync([FromBody] Infortape model)
        {
            // return failed result while in readonly mode
            if (ReadOnly)
            {
                // The read-only check runs before model validation, so an invalid model sent in
                // read-only mode still gets the read-only message.
                return Json(OperationResult.Failed(null, "Api Readonly enabled"));
            }

            if (ModelState.IsValid)
            {
                // An existing clip is matched on SyncId, not IdClip. Only the fields copied below
                // change, and every other stored value is kept.
                Infortape existing = _infortapeStore.Query().FirstOrDefault(e=> e.SyncId == model.SyncId);
                if (existing != null)
                {
                    existing.Code = model.Code;
                    existing.Name = model.Name;
                    existing.ApprovedChecksum = model.ApprovedChecksum;
                    existing.Description = model.Description;

                    // The lifted comparison is false for null, so a null or non-positive
                    // MasterClipId from the caller leaves the stored one untouched.
                    if (model.MasterClipId > (int?)0)
                    {
                        existing.MasterClipId = model.MasterClipId;
                    }

                    // Likewise a Section of zero or less keeps the stored value.
                    if (model.Section > 0)
                    {
                        existing.Section = model.Section;
                    }

                    var state = await _infortapeStore.UpdateAsync(existing);
                    if (state.Succeeded)
                    {
                        // Returns the updated stored entity rather than the incoming model.
                        return Json(new OperationResult { Data = existing }.OperationSucceeded());
                    }
                    else
                    {
                        return Json(state.ToJsonSafetyResult());
                    }
                }
                else
                {
                    var (state, data) = await _infortapeStore.AddAsync(model);
                    if (state.Succeeded)
                    {
                        return Json(new OperationResult { Data = data }.OperationSucceeded());
                    }
                    else
                    {
                        return Json(state.ToJsonSafetyResult());
                    }
                }
            }

            // Every outcome, including failures, is sent as a JSON OperationResult. Callers must
            // read the result itself and not depend on the HTTP status.
            return Json(OperationResult.Failed(null, "Model is invalid"));
        }

        #endregion
    }
    
}
