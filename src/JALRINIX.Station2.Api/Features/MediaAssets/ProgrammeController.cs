/*
 * Serves programme records (master clips) as JSON for a sync API, and creates or updates them. The
 * three read endpoints project store entities into ProgrammeViewModel. The sync-id and numeric-id
 * reads then reshape Code: they make it unique against other clips, build it when it is missing,
 * and replace non-alphanumeric runs with underscores. UpdateOrCreateAsync is refused when the
 * Readonly option is set. It edits a clip matched by SyncId, or else adds a ClipType and then a
 * MasterClip that references that type's Id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using HDStation2;
using HDStation2.Data;
using HDStation2.Models;
using JALRINIX.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using JALRINIX.Station.Sync.Api;

namespace JALRINIX.Station2.Features.MediaAssets
{
    [Area("MediaAssets")]
    [Route("[area]/[controller]")]
    public class ProgrammeController : Controller
    {
        /// <summary>
        /// Clip store for reads and writes, sector store to turn a channel's sync GUID into a
        /// sector id, clip-type store for the type added with each new clip.
        /// </summary>
        private IMasterClipStore _store;
        private ISectorStore _sectorStore;
        private IClipTypeStore _typeStore;
        private IOptionsSnapshot<SyncApiOptions> _optionAccessor;

        /// <summary>
        /// Read through IOptionsSnapshot, so the flag follows the configuration in force for the
        /// current request.
        /// </summary>
        private bool ReadOnly { get => _optionAccessor.Value.Readonly; }

        public ProgrammeController(IMasterClipStore store, ISectorStore sectorStore, IClipTypeStore typeStore, IOptionsSnapshot<SyncApiOptions> snapshot) 
        {
            _store = store;
            _sectorStore = sectorStore;
            _typeStore = typeStore;
            _optionAccessor = snapshot;
        }

        [HttpGet("[action]/{id:guid}")]
        public async Task<IActionResult> ReadBySyncIdAsync(Guid id)
        {
            try
            {
                // Takes the first clip whose SyncId matches; if none matches, content stays null
                // and JSON null is returned rather than a 404.
                var content = _store.Query().Where(i => i.SyncId == id)
                                       .Select(a => new ProgrammeViewModel(a)).FirstOrDefault();
                if (content != null)
                {
                    if (!string.IsNullOrEmpty(content.Code))
                    {
                        // Looks for another clip (SyncId different from the view model's Id)
                        // already using this code as ExternalCode or ShortName; both are checked
                        // because writes store Code in both fields.
                        var isExist = _store.Query().Where(i => i.ExternalCode == content.Code || i.ShortName == content.Code)
                                                    .Where(a => a.SyncId != content.Id).FirstOrDefault();
                        if (isExist != null)
                        {
                            // Disambiguates by appending the clip id, e.g. Code "NEWS" with
                            // MasterClipId 42 becomes "NEWS_42".
                            content.Code = content.Code.Trim() + "_" + content.MasterClipId.ToString();
                        }
                        isExist = null;
                    }
                    else
                    {
                        // Fallback order: clip type short name with no separator (type "PRG", id 7
                        // gives "PRG7"), then channel code plus "_" and the id, then the channel
                        // name with whitespace runs turned into "_" ("Morning Show" gives
                        // "Morning_Show_7"; with no channel the result is "_7").
                        content.Code = !string.IsNullOrEmpty(content.ClipType?.ShortName)
                            ? content.ClipType?.ShortName.Trim() + content.MasterClipId.ToString()
                            : !string.IsNullOrEmpty(content.Channel?.Code)
                                ? content.Channel?.Code.Trim() + "_" + content.MasterClipId.ToString()
                                : Regex.Replace(content.Channel?.Name ?? "", @"[\s]+", "_") + "_" + content.MasterClipId.ToString();
                    }
                    // Applied on every path, so codes built above are normalised too, e.g. "News &
                    // Sport" becomes "News_Sport".
                    content.Code = ReplaceSpecialChars(content.Code);
                }
                return Json(content);
            }
            catch (Exception e)
            {
                // Any exception in the read is returned as HTTP 500 carrying a failure result.
                return StatusCode(500, OperationResult.Failed(e).ToJsonSafetyResult());
            }
        }

        private String ReplaceSpecialChars(String input)
        {
            // Each run of characters outside 0-9, a-z and A-Z collapses to a single underscore.
            return Regex.Replace(input, @"[^0-9a-zA-Z]+|-", "_");
        }

        [HttpGet("[action]")]
        public async Task<IActionResult> ReadByIdAsync(int id)
        {
            try
            {
                // Same lookup by the numeric Id, with the same uniqueness check and normalisation
                // as the sync-id read.
                var content = _store.Query().Where(i => i.Id == id)
                                       .Select(a => new ProgrammeViewModel(a)).FirstOrDefault();
                if (content != null)
                {
                    if (!string.IsNullOrEmpty(content.Code))
                    {
                        var isExist = _store.Query().Where(i => i.ExternalCode == content.Code || i.ShortName == content.Code)
                                                    .Where(a => a.SyncId != content.Id).FirstOrDefault();
                        if (isExist != null)
                        {
                            content.Code = content.Code.Trim() + "_" + content.MasterClipId.ToString();
                        }
                        isExist = null;
                    }
                    else
                    {
                        // Unlike the sync-id read, this fallback skips the clip type and starts
                        // from the channel code.
                        content.Code = !string.IsNullOrEmpty(content.Channel?.Code)
                            ? content.Channel?.Code.Trim() + "_" + content.MasterClipId.ToString()
                            : Regex.Replace(content.Channel?.Name ?? "", @"[\s]+", "_") + "_" + content.MasterClipId.ToString();
                    }
                    content.Code = ReplaceSpecialChars(content.Code);
                }
                    return Json(content);
            }
            catch (Exception e)
            {
                return StatusCode(500, OperationResult.Failed(e).ToJsonSafetyResult());
            }
        }

        [HttpGet("[action]")]
        public async Task<IActionResult> ReadByCodeAsync(string code)
        {
            try
            {
                // Exact ExternalCode match; the code is returned as stored, with no suffixing or
                // character replacement.
                var content = _store.Query().Where(i => i.ExternalCode == code).Select(a => new ProgrammeViewModel(a)).FirstOrDefault();
                return Json(content);
            }
            catch (Exception e)
            {
                return StatusCode(500, OperationResult.Failed(e).ToJsonSafetyResult());
            }
        }

        [HttpPost("[action]")]
        public async Task<IActionResult> UpdateOrCreateAsync([FromBody] ProgrammeViewModel viewModel)
        {
            // Refusals come back as an ordinary JSON failure result rather than an error status
            // code.
            if (ReadOnly)
                return Json(OperationResult.Failed(null, "Api Readonly enabled"));
            if (ModelState.IsValid)
            {
                // Stays 0 when no channel is given, its Id is empty, or no sector has that SyncId.
                var sectorId = 0;
                if (viewModel.Channel!=null && viewModel.Channel.Id != Guid.Empty)
                {
                    var channel = await _sectorStore.FindAsync(c => c.SyncId == viewModel.Channel.Id);
                    if (channel != null)
                    {
                        sectorId = channel.Id;
                    }
                }
                if (viewModel.Id != Guid.Empty)
                {
                    var existing = _store.Query().FirstOrDefault(e => e.SyncId == viewModel.Id);
                    // If an Id is given but no clip matches it, control falls through to the
                    // create path, which keeps the supplied Id as the new SyncId.
                    if (existing != null)
                    {
                        // Code is written to both ShortName and ExternalCode, which is what the
                        // read endpoints check for duplicates.
                        existing.ShortName = viewModel.Code;
                        existing.Name = viewModel.Name;
                        existing.ExternalCode = viewModel.Code;
                        // The existing sector is kept unless a channel was resolved.
                        if (sectorId > 0)
                        {
                            existing.SectorId = sectorId;
                        }
                        var state = await _store.UpdateAsync(existing);
                        if (state.Succeeded)
                        {
                            var result = new OperationResult { Data = new ProgrammeViewModel(existing) }.OperationSucceeded();
                            return Json(result);
                        }
                        return Json(state.ToJsonSafetyResult());
                    }
                }
                // The clip type is added first because the new clip needs its Id as TypeId; if
                // that add fails, no clip is created.
                var (typeState, type) = await _typeStore.AddAsync(new HDStation2.ClipType
                {
                    ShortName = viewModel.Code,
                    SectorId = sectorId,
                    Description = viewModel.Description,
                });
                if (!typeState.Succeeded)
                {
                    return Json(typeState.ToJsonSafetyResult());
                }
                {
                    var (state, data) = await _store.AddAsync(new HDStation2.MasterClip
                    {
                        SyncId = viewModel.Id == Guid.Empty ? Guid.NewGuid() : viewModel.Id,
                        ShortName = viewModel.Code,
                        ExternalCode = viewModel.Code,
                        Name = viewModel.Name,
                        SectorId = sectorId,
                        TypeId = type.Id,
                    });
                    if (state.Succeeded)
                    {
                        var result = new OperationResult { Data = new ProgrammeViewModel(data) }.OperationSucceeded();
                        return Json(result);
                    }
                    return Json(state.ToJsonSafetyResult());
                }
            }
            // Invalid bodies also get a JSON failure result, not a 400 response.
            return Json(OperationResult.Failed(null, "Model is invalid"));
        }
    }
}
