/*
 * Serves media-asset lookups and updates for clip records (infortapes), their stored file rows and
 * the NAS storage locations those files live on. Read actions find a clip and gather its file rows
 * filtered by type. Where rows are missing, they add entries built from the clip's own file fields
 * and the configured thumbnail settings. They attach each NAS whose bitmask shares a bit with a
 * file's NasId, and return the results as Asset objects with HTTP and TCP endpoints inside an
 * OperationResult. Write actions are refused while the sync API options are read-only; otherwise
 * they find the clip by SyncId, insert or update file rows, then copy preview or high-res details
 * back onto the clip. Most failures come back as failed OperationResults rather than exceptions,
 * but the story lookups and the SyncId lookup in GetAssetsBySyncIdAsync have no try block.
 */
using HDStation2.Data;
using JALRINIX.Station.Sync.Api;
using HDStation2;
using HDStation2.Models;
using Kendo.Mvc.UI;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.Station2.Mvc.Features.MediaAssets
{
    [AllowAnonymous]
    [Area("MediaAssets")]
    [Route("[area]/[controller]")]
    public class AssetController : ControllerBase
    {
        /// <summary>
        /// NAS records are matched by bitmask throughout this controller: a NAS qualifies when its
        /// NasId shares at least one bit with the requested mask.
        /// </summary>
        private INasStore _nasStore;
        private IInfortapeStore _infortapeStore;
        private readonly IInfortapeFileStore _fileStore;
        /// <summary>
        /// Copied from the options snapshot once in the constructor, so every action in a request
        /// sees the same Station2DataOptions values.
        /// </summary>
        private readonly Station2DataOptions _options;
        /// <summary>
        /// The accessor is kept rather than its value, so ReadOnly reads the SyncApiOptions flag
        /// again on each access.
        /// </summary>
        private IOptionsSnapshot<SyncApiOptions> _optionAccessor;
        private bool ReadOnly => _optionAccessor.Value.Readonly;
        public AssetController(
            INasStore nasStore,
            IInfortapeStore infortapeStore,
            IInfortapeFileStore fileStore,
            IOptionsSnapshot<SyncApiOptions> apiSnapshot,
            IOptionsSnapshot<Station2DataOptions> snapshot
            )
        {
            _nasStore = nasStore;
            _infortapeStore = infortapeStore;
            _fileStore = fileStore;
            _options = snapshot.Value;
            _optionAccessor = apiSnapshot;
        }


        /// <summary>
        /// Builds endpoints for every NAS matched by the id mask, adding an HTTP and a TCP endpoint
        /// for each resolution flag set in assetType. The boolean passed to
        /// LocationEndPointViewModel is true for the low-res pair and false for the high-res pair.
        /// </summary>
        [HttpGet("[action]")]
        public async Task<IActionResult> GetEndpointsAsync(int id, HDStation2.Models.SyncFileType assetType)
        {
            try
            {
                // Example: id 5 (bits 1 and 4) matches NAS rows with NasId 1, 4 or 5, but not 2.
                var nass = await _nasStore.FindAllAsync(n => ((n.NasId & id) > 0));
                var endpoints = nass.SelectMany(n => {
                    var nasEndpoints = new List<LocationEndPointViewModel>();
                    // assetType is tested as flags, so a value carrying both Lowres and Highres
                    // bits yields four endpoints per NAS, and a value with neither yields none.
                    if (((int)assetType & (int)HDStation2.Models.SyncFileType.Lowres) > 0)
                    {
                        nasEndpoints.Add(new LocationEndPointViewModel(n, Station.MediaAssets.AccessType.Http, true));
                        nasEndpoints.Add(new LocationEndPointViewModel(n, Station.MediaAssets.AccessType.Tcp, true));
                    }
                        
                    if (((int)assetType & (int)HDStation2.Models.SyncFileType.Highres) > 0)
                    {
                        nasEndpoints.Add(new LocationEndPointViewModel(n, Station.MediaAssets.AccessType.Http, false));
                        nasEndpoints.Add(new LocationEndPointViewModel(n, Station.MediaAssets.AccessType.Tcp, false));
                    }
                    return nasEndpoints;
                });
                var result = new OperationResult
                {
                    Data = endpoints
                }.OperationSucceeded();
                return new ObjectResult(result);
            }
            catch (Exception ex)
            {
                return new ObjectResult(OperationResult.Failed(ex).ToJsonSafetyResult());
            }
        }

        /// <summary>
        /// Like GetEndpointsAsync, but endpoint paths come from the asset type's DataPath, looked
        /// up by assetTypeId, instead of a low-res/high-res switch. The result has exactly two
        /// endpoints per matched NAS.
        /// </summary>
        [HttpGet("[action]")]
        public async Task<IActionResult> GetEndpointsV2Async(int id, int assetTypeId)
        {
            try
            {
                var nass = await _nasStore.FindAllAsync(n => ((n.NasId & id) > 0));
                var assetType = await _fileStore.FindTypeAsync(assetTypeId);
                // If no type is found for assetTypeId, the HTTP path combines HomeDir with null
                // and the TCP path joins UncHome with an empty string, so both fall back to the
                // NAS home location.
                var endpoints = nass.SelectMany(n => new List<LocationEndPointViewModel>() {
                    new LocationEndPointViewModel(n, Station.MediaAssets.AccessType.Http, nas => LocationEndPointViewModel.UrlCombine(nas.HomeDir, assetType?.DataPath)),
                    new LocationEndPointViewModel(n, Station.MediaAssets.AccessType.Tcp, nas => Path.Join(nas.UncHome, assetType?.DataPath ?? ""))
                });
                var result = new OperationResult
                {
                    Data = endpoints
                }.OperationSucceeded();
                return new ObjectResult(result);
            }
            catch (Exception ex)
            {
                return new ObjectResult(OperationResult.Failed(ex).ToJsonSafetyResult());
            }
        }

        /// <summary>
        /// Resolves the clip's SyncId to its IdClip, then delegates to GetAssetsAsync with the same
        /// type filter.
        /// </summary>
        [HttpGet("[action]")]
        public async Task<IActionResult> GetAssetsBySyncIdAsync(Guid id, int[] types)
        {
            var tape = await _infortapeStore.FindAsync(t => t.SyncId == id);
            if (tape != null)
            {
                return await GetAssetsAsync(tape.IdClip, types);
            }
            return new ObjectResult(OperationResult.Failed(null, "Infortape not found").ToJsonSafetyResult());
        }

        /// <summary>
        /// Returns a clip's files as Assets. Rows come from the file store first, then extra
        /// entries are built from the clip's FileName, HdClip and Thumbnail fields when rows of
        /// those types are absent. Each file carries its matching NAS records, and high-res files
        /// carry the clip's size and duration.
        /// </summary>
        [HttpGet("[action]")]
        public async Task<IActionResult> GetAssetsAsync(long id, int[] types)
        {
            try
            {
                var infortape = await _infortapeStore.FindAsync(i => i.IdClip == id);
                // A null or empty types array means no filter. When a filter is given, rows whose
                // FileType is null are excluded.
                var files = (await _fileStore.FindAllAsync(i => i.IdClip == id && (types == null || types.Length == 0 || (i.FileType.HasValue && types.Contains(i.FileType.Value))))).ToList();
                if (files.Any())
                {
                    // All file NasIds are ORed into one mask so a single NAS query covers every
                    // file. Example: files on NasId 1 and 4 give mask 5.
                    var nasId = 0;
                    foreach (var f in files)
                    {
                        nasId = nasId | (int)(f.NasId ?? 0);
                    }
                    var nass = await _nasStore.FindAllAsync(n => ((n.NasId & nasId) > 0));
                    foreach (var f in files)
                    {
                        // Each file then keeps only the NAS records that share a bit with its own
                        // NasId.
                        f.Nass = nass.Where(n => ((n.NasId & f.NasId ?? 0) > 0)).ToArray();
                    }
                }

                // Adds a type-1 entry from the clip's FileName and NasId in two cases: no rows
                // exist and no filter was given, or type 1 was requested and no row of type 1 or 7
                // exists. Example: types [1,3] with only a type-3 row adds the entry, provided
                // NasId is positive and FileName is not empty.
                if ((!files.Any() && (types == null || types.Length == 0)) || (!files.Any(f => f.FileType == 1) && !files.Any(f => f.FileType == 7) && types?.Contains(1) == true))
                {
                    if (infortape.NasId > 0 && !string.IsNullOrEmpty(infortape.FileName))
                    {
                        var f = new InfortapeFile
                        {
                            FileName = infortape.FileName,
                            FileType = 1,
                            InfortapeFileType = await _fileStore.FindTypeAsync(1),
                            NasId = infortape.NasId
                        };
                        var nass = await _nasStore.FindAllAsync(n => ((n.NasId & infortape.NasId) > 0));
                        f.Nass = nass.ToArray();
                        files.Add(f);
                    }
                }

                // This check runs after the type-1 block. If that block added an entry, the
                // empty-list clause no longer holds, so a preview entry is then added only when
                // type 3 is requested explicitly.
                if ((!files.Any() && (types == null || types.Length == 0)) || (!files.Any(f => f.FileType == 3) && types?.Contains(3) == true))
                {
                    if (infortape.NasIdPreview > 0 && !string.IsNullOrEmpty(infortape.HdClip))
                    {
                        var f = new InfortapeFile
                        {
                            FileName = infortape.HdClip,
                            FileType = 3,
                            InfortapeFileType = await _fileStore.FindTypeAsync(3),
                            NasId = infortape.NasIdPreview
                        };
                        var nass = await _nasStore.FindAllAsync(n => ((n.NasId & infortape.NasIdPreview) > 0));
                        f.Nass = nass.ToArray();
                        files.Add(f);
                    }
                }

                // The thumbnail entry is added only when the configured thumbnail type is named in
                // types. A null or empty filter never adds it, and it is placed on the configured
                // default NAS rather than one stored on the clip.
                if (types?.Contains(_options.ThumbnailFileType) == true && _options.ThumbnailDefaultNasId > 0 && !string.IsNullOrEmpty(infortape.Thumbnail))
                {
                    var f = new InfortapeFile
                    {
                        FileName = infortape.Thumbnail,
                        FileType = _options.ThumbnailFileType,
                        InfortapeFileType = await _fileStore.FindTypeAsync(_options.ThumbnailFileType),
                        NasId = _options.ThumbnailDefaultNasId
                    };
                    var nass = await _nasStore.FindAllAsync(n => ((n.NasId & _options.ThumbnailDefaultNasId) > 0));
                    f.Nass = nass.ToArray();
                    files.Add(f);
                }
                // Size and duration come from the clip, not the file rows, and are applied later
                // only to non-low-res assets.
                var fileSize = infortape?.FileSize ?? 0;
                double duration = 0;
                // Duration stays 0 unless both timecodes parse and TcOut is later than TcIn.
                if (Timecode.TryParse(infortape.TcIn, out Timecode tsIn) && Timecode.TryParse(infortape.TcOut, out Timecode tsOut))
                {
                    // The span is TcOut minus TcIn plus a Timecode built from 1 at a 25/1 rate,
                    // expressed in milliseconds.
                    duration = tsOut > tsIn ? (tsOut - tsIn + new Timecode(1, new Rational(25,1))).TotalMilliseconds : 0;
                }
                
                var result = new OperationResult
                {
                    Data = files.Select(
                        f =>
                        {
                            // With UseHomeDirWithAssetTypePath set, the one-argument Asset
                            // constructor is used. Otherwise each file is classed as Lowres when
                            // its type is listed in LowresFileTypes and as Highres when it is not;
                            // a null FileType is checked as 0.
                            var asset = _options.UseHomeDirWithAssetTypePath ? new Asset(f) : new Asset(f,
                            _options.LowresFileTypes.Contains(f.FileType ?? 0) ? HDStation2.Models.SyncFileType.Lowres : HDStation2.Models.SyncFileType.Highres);

                            if (!_options.LowresFileTypes.Contains(f.FileType ?? 0))
                            {
                                asset.FileSize = fileSize;
                                asset.Duration = duration;
                            }
                            

                            // Thumbnail assets get their endpoints replaced with HTTP and TCP
                            // paths under the configured ThumbnailDataPath on each of the file's
                            // NAS records.
                            if (asset.FileType == _options.ThumbnailFileType)
                            {
                                asset.LocationEndPoints = f.Nass.SelectMany(n =>
                                {
                                    var nasEndpoints = new List<LocationEndPointViewModel>();
                                    nasEndpoints.Add(new LocationEndPointViewModel(n, Station.MediaAssets.AccessType.Http, nas => LocationEndPointViewModel.UrlCombine(nas.HomeDir, _options.ThumbnailDataPath)));
                                    nasEndpoints.Add(new LocationEndPointViewModel(n, Station.MediaAssets.AccessType.Tcp, nas => Path.Join(nas.UncHome, _options.ThumbnailDataPath)));
                                    return nasEndpoints;
                                });
                            }
                            return asset;
                        }
                        )

                }.OperationSucceeded();
                return new ObjectResult(result.ToJsonSafetyResult());
            }
            catch (Exception ex)
            {
                var failure = OperationResult.Failed(ex);
                return new ObjectResult(failure.ToJsonSafetyResult());
            }
        }

        /// <summary>
        /// Looks up the story linked to a clip id and returns it as an Asset, or a null body when
        /// none exists. There is no OperationResult wrapper here.
        /// </summary>
        [HttpGet("[action]")]
        public async Task<IActionResult> GetStoryByMediaAsync(long idClip, [FromServices] IStoryStore store)
        {
            var story = await store.FindByClipIdAsync(idClip);
            return new ObjectResult(story != null ? new Asset(story) : null);
        }

        [HttpGet("[action]")]
        public async Task<IActionResult> GetStoryAsync(long newsId, [FromServices] IStoryStore store)
        {
            var story = await store.ReadByIdAsync(newsId);
            // When the story points at a positive MediaId, that clip's SyncId is copied onto the
            // story before conversion. A missing clip leaves ClipSyncId as it was.
            if (story != null && story.MediaId != null && story.MediaId > 0)
            {
                var infortape = await _infortapeStore.ReadByIdAsync(story.MediaId.Value);
                if(infortape != null)
                {
                    story.ClipSyncId = infortape.SyncId;
                }
            }
            return new ObjectResult(story != null ? new Asset(story) : null);
        }


        /// <summary>
        /// Inserts or updates one file row for the clip named by ContentId. For the configured
        /// high-res or preview types, the file name and NAS are mirrored onto the clip itself.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> UpdateOrCreateAsync([FromBody] Asset model)
        {
            // Checked before model validation, so a read-only API refuses every request, valid or
            // not.
            if (ReadOnly)
            {
                return new ObjectResult(OperationResult.Failed(null, "Api Readonly enabled"));
            }

            if (ModelState.IsValid)
            {
                try
                {
                    // An unset ContentId is rejected before any store is touched.
                    if (model.ContentId == default)
                    {
                        return new ObjectResult(OperationResult.Failed(null, "ContentId is required"));
                    }
                    var tape = await _infortapeStore.FindAsync(i => i.SyncId == model.ContentId);
                    if (tape == null)
                    {
                        return new ObjectResult(OperationResult.Failed(null, $"Couldnot found clip with SyncId {model.ContentId}"));
                    }
                    // An existing row matches either by Id, when model.Id is non-zero, or by the
                    // same FileType on the same clip. Matching on type alone means a second file
                    // of one type replaces the first instead of being added beside it.
                    var file = await _fileStore.FindAsync(f => ((model.Id != 0 && f.Id == model.Id) || (f.FileType == model.FileType && f.IdClip == tape.IdClip)));
                    if (file != null)
                    {
                        file.NasId = model.NasId;
                        file.FileName = model.FileName;
                        var updateState = await _fileStore.UpdateAsync(file);
                        updateState.ThrowIfNotSuccess();
                    }
                    else
                    {
                        var added = await _fileStore.AddAsync(new InfortapeFile
                        {
                            FileName = model.FileName,
                            FileType = model.FileType,
                            IdClip = tape.IdClip,
                            NasId = model.NasId
                        });
                        // AddAsync returns a pair: the operation state, which throws here on
                        // failure, and the stored entity, which is used for the response.
                        added.Item1.ThrowIfNotSuccess();
                        file = added.Item2;
                    }

                    string message = null;
                    var updateTape = false;
                    // Only the high-res and preview types also update the clip; any other type
                    // changes the file row alone.
                    if (model.FileType == _options.HighresFileType)
                    {
                        tape.FileName = model.FileName;
                        tape.NasId = model.NasId;
                        updateTape = true;
                    }
                    else if (model.FileType == _options.PreviewFileType)
                    {
                        tape.HdClip = model.FileName;
                        tape.NasIdPreview = model.NasId;
                        updateTape = true;
                    }
                    if (updateTape)
                    {
                        var tapeState = await _infortapeStore.UpdateAsync(tape);
                        // A failed clip update does not fail the request. The file change has
                        // already been saved, and the failure text is returned in Message with a
                        // succeeded result.
                        if (!tapeState.Succeeded)
                        {
                            message = tapeState.ToString();
                        }
                    }
                    var result = new OperationResult
                    {
                        Data = new Asset(file, HDStation2.Models.SyncFileType.UnKnown),
                        Message = message
                    }.OperationSucceeded();
                    return new ObjectResult(result);
                }
                catch (Exception ex)
                {
                    return new ObjectResult(OperationResult.Failed(null, ex.Message));
                }
            }

            return new ObjectResult(OperationResult.Failed(null, "Model is invalid"));
        }

        /// <summary>
        /// Records evidence for a clip. It upserts its preview and XML file rows, which are found
        /// by clip and configured type, then writes the preview location, approved checksum and
        /// metadata onto the clip, and optionally logs censorship details.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> UpdateEvidenceAsync([FromBody] EvidenceAssetModel model)
        {
            if (ReadOnly)
            {
                return new ObjectResult(OperationResult.Failed(null, "Api Readonly enabled"));
            }

            if (ModelState.IsValid)
            {
                try
                {
                    if (model.ContentId == default)
                    {
                        return new ObjectResult(OperationResult.Failed(null, "ContentId is required"));
                    }
                    var tape = await _infortapeStore.FindAsync(i => i.SyncId == model.ContentId);
                    if (tape == null)
                    {
                        return new ObjectResult(OperationResult.Failed(null, $"Couldnot found clip with SyncId {model.ContentId}"));
                    }
                    string message = null;
                    // Unlike UpdateOrCreateAsync, the preview row is matched only by clip and
                    // PreviewFileType; the request carries no row Id.
                    var previewFile = await _fileStore.FindAsync(f => f.IdClip == tape.IdClip && f.FileType == _options.PreviewFileType);
                    if(previewFile == null)
                    {
                        var added = await _fileStore.AddAsync(new InfortapeFile
                        {
                            FileName = model.PreviewFileName,
                            FileType = _options.PreviewFileType,
                            IdClip = tape.IdClip,
                            NasId = model.PreviewNasId
                        });
                        added.Item1.ThrowIfNotSuccess();
                        previewFile = added.Item2;
                    }
                    else
                    {
                        previewFile.NasId = model.PreviewNasId;
                        previewFile.FileName = model.PreviewFileName;
                        var updateState = await _fileStore.UpdateAsync(previewFile);
                        updateState.ThrowIfNotSuccess();
                    }

                    var xmlFile = await _fileStore.FindAsync(f => f.IdClip == tape.IdClip && f.FileType == _options.XmlFileType);
                    if (xmlFile == null)
                    {
                        var added = await _fileStore.AddAsync(new InfortapeFile
                        {
                            FileName = model.XmlFileName,
                            FileType = _options.XmlFileType,
                            IdClip = tape.IdClip,
                            NasId = model.XmlNasId
                        });
                        added.Item1.ThrowIfNotSuccess();
                        xmlFile = added.Item2;
                    }
                    else
                    {
                        xmlFile.NasId = model.XmlNasId;
                        xmlFile.FileName = model.XmlFileName;
                        var updateState = await _fileStore.UpdateAsync(xmlFile);
                        updateState.ThrowIfNotSuccess();
                    }

                    // The clip update throws on failure here, unlike in UpdateOrCreateAsync. The
                    // preview and XML rows written above stay stored even when this step fails.
                    tape.HdClip = model.PreviewFileName;
                    tape.NasIdPreview = model.PreviewNasId;
                    tape.ApprovedChecksum = model.ApprovedChecksum;
                    // The clip's Comment field is overwritten with the request's Metadata value.
                    tape.Comment = model.Metadata;
                    var tapeState = await _infortapeStore.UpdateAsync(tape);
                    tapeState.ThrowIfNotSuccess();
                    // Two log rows are written in one call: a fixed summary, then one named after
                    // the censorship entry whose description is JSON holding a readable summary
                    // line and the full request model.
                    if(model.CensoredInfo != null)
                    {
                        try
                        {
                            await _infortapeStore.AddLogsAsync(new InfortapeLog
                            {
                                Action = "Update censored info",
                                Description = "Received censorship info from external system",
                                LogTime = DateTime.Now,
                                InfortapeId = tape.IdClip
                            }, new InfortapeLog
                            {
                                Action = model.CensoredInfo.Name,
                                Description = JsonConvert.SerializeObject(new
                                {
                                    Info = $"User: {model.CensoredInfo.UserName ?? ""}, Date: {model.CensoredInfo.DateTime}, Note: {model.CensoredInfo.Note ?? ""}",
                                    Request = model
                                }),
                                LogTime = DateTime.Now,
                                InfortapeId = tape.IdClip
                            });
                        }
                        catch(Exception ex)
                        {
                            // A logging failure is swallowed and reported through Message, so the
                            // request still succeeds once the clip update has succeeded.
                            message = "Cannot insert infortape log. " + ex.Message;
                        }
                    }
                    
                    var result = new OperationResult
                    {
                        Message = message
                    }.OperationSucceeded();
                    return new ObjectResult(result);
                }
                catch (Exception ex)
                {
                    return new ObjectResult(OperationResult.Failed(null, ex.Message));
                }
            }

            return new ObjectResult(OperationResult.Failed(null, "Model is invalid"));
        }


}
}
