/*
 * Serves JSON endpoints for searching, reading, creating and updating clip records (Infortape),
 * and for reporting the review checks recorded against a clip. Reads go through the injected
 * IInfortapeStore. Some are enriched with stories from an IStoryStore resolved per request, and
 * with extra columns read through a query built from SyncContentOptions. Writes are refused when
 * the SyncApiOptions Readonly flag is set, and a create resolves its programme by sync id to fill
 * in the sector, master clip and type ids. Raw check values are turned into ActivityState by
 * comparing them with configured values or with per-NodeWork condition values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using JALRINIX.Station2.Models;
using JALRINIX.Station.Contents;
using HDStation2;
using HDStation2.Data;
using HDStation2.Models;
using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;
using System.Linq.Expressions;
using JALRINIX.Station.Sync.Api;

namespace JALRINIX.Station2.Mvc.Features.MediaAssets
{
    [Area("MediaAssets")]
    [Route("[area]/[controller]")]
    public class ContentController : Controller
    {
        private IMasterClipStore _masterClipStore;
        private IInfortapeStore _store;
        private INodeWorkCheckStore _nodeWorkCheckStore;
        /// <summary>
        /// Captured once from the snapshot in the constructor, so every action of this instance
        /// sees the same Station2DataOptions values.
        /// </summary>
        private readonly Station2DataOptions _options;
        /// <summary>
        /// Kept as the snapshot itself, rather than its value, because ReadOnly reads Value on each
        /// access.
        /// </summary>
        private IOptionsSnapshot<SyncApiOptions> _optionAccessor;
        private IProgramContainerStore _programContainerStore;
        /// <summary>
        /// Checked at the start of UpdateOrCreateAsync, before model validation, so a read-only
        /// configuration rejects writes even when the body is invalid.
        /// </summary>
        private bool ReadOnly { get { return _optionAccessor.Value.Readonly; } }

        public ContentController(IInfortapeStore store, INodeWorkCheckStore nodeWorkCheckStore, IMasterClipStore masterClipStore, IOptionsSnapshot<SyncApiOptions> snapshot, IOptionsSnapshot<HDStation2.Data.Station2DataOptions> options, IProgramContainerStore programContainerStore)
        {
            _store = store;
            _nodeWorkCheckStore = nodeWorkCheckStore;
            _masterClipStore = masterClipStore;
            _optionAccessor = snapshot;
            _options = options.Value;
            _programContainerStore = programContainerStore;
        }
        [HttpGet("[action]")]
        public IActionResult Index()
        {
            return View(new IndexViewModel());
        }

        /// <summary>
        /// Builds an IQueryable projection and lets Kendo apply the grid's paging, sorting and
        /// filtering from the request, so the store query stays deferred until
        /// ToDataSourceResultAsync runs.
        /// </summary>
        [HttpGet("[action]")]
        public virtual async Task<IActionResult> ReadAsync([DataSourceRequest] DataSourceRequest request, string filterText, bool includeDisabled)
        {
            try
            {
                var fps = new Rational(25, 1);
                // An empty or null filterText keeps every row; otherwise a row matches when its
                // Code or Name contains the text, for example "NEWS" matches code "NEWS01" or name
                // "Late NEWS".
                var query = _store.Query().Where(i => string.IsNullOrEmpty(filterText) || i.Code.Contains(filterText) || i.Name.Contains(filterText));

                // Status is Ready when NasId is positive, so NasId 3 gives Ready and 0 gives
                // Missing; ProgrammeId falls back to Guid.Empty and Programme to null when no
                // master clip is linked; a null WorkflowId becomes 0.
                var contents = query.Select(tape => new ContentViewModel
                {
                    Id = tape.SyncId,
                    ExternalId = tape.IdClip,
                    Code = tape.Code,
                    Name = tape.Name,
                    Description = tape.Description,
                    Status = tape.NasId > 0 ? MediaStatus.Ready : MediaStatus.Missing,
                    ProgrammeId = tape.MasterClip != null ? tape.MasterClip.SyncId : Guid.Empty,
                    Programme = tape.MasterClip != null ? new ProgrammeViewModel
                    {
                        Code = tape.MasterClip.ShortName,
                        Name = tape.MasterClip.Name,
                        Description = tape.MasterClip.ExternalCode,
                        Id = tape.MasterClip.SyncId,
                        Channel = tape.MasterClip.Sector != null ? new ChannelViewModel
                        {
                            Code = tape.MasterClip.Sector.ExternalCode,
                            Name = tape.MasterClip.Sector.Name
                        } : null,
                        ProgrammeGroupId = tape.MasterClip.ClipType.SyncId,
                        ProgrammeGroup = tape.MasterClip.ClipType != null ? new ProgrammeGroupViewModel(tape.MasterClip.ClipType) : null
                    } : null,
                    HighresFileName = tape.FileName,
                    LowresFileName = tape.HdClip,
                    BroadcastDate = tape.DateToBroadcast,
                    CreatedDate = tape.CreateDate.Value,
                    TcIn = tape.TcIn,
                    TcOut = tape.TcOut,
                    Station2WorkFlowId = tape.WorkflowId != null ? tape.WorkflowId.Value : 0,
                });
                var result = await contents.ToDataSourceResultAsync(request);
                return Json(result);
            }
            catch (Exception ex)
            {
                // Unlike the other read actions, failures here use HTTP 500 rather than a failed
                // result inside a 200 JSON response.
                return StatusCode(500, OperationResult.Failed(ex).ToJsonSafetyResult());
            }
        }

        /// <summary>
        /// The route constraint only accepts a GUID, so other values never reach this action.
        /// </summary>
        [HttpGet("[action]/{id:guid}")]
        public async Task<IActionResult> ReadBySyncIdAsync(Guid id, [FromServices]IOptionsSnapshot<SyncContentOptions> options)
        {
            try
            {
                var tape = await _store.FindAsync(i => i.SyncId == id);
                if (tape == null)
                {
                    // A missing clip still returns HTTP 200, and the caller must inspect the
                    // failed result.
                    return Json(OperationResult.Failed(message: $"Clip {id} not found"));
                }
                var storyStore = HttpContext.RequestServices.GetService<IStoryStore>();
                // No stories are passed here, unlike ReadByIdAsync and ReadByCodeAsync.
                var content = new ContentViewModel(tape, _options.UnknownProgrammeId(tape.Section), null);
                // If another clip shares this code, the returned code is made distinct by
                // appending the clip's IdClip, for example code "NEWS01" with IdClip 42 becomes
                // "NEWS01_42"; only the view model changes, not the stored record.
                var checkExist = _store.Query().Where(i => i.Code == tape.Code && i.IdClip != tape.IdClip).FirstOrDefault();
                if (checkExist != null)
                {
                    content.Code = $"{tape.Code}_{tape.IdClip}";
                }
                // Extended columns are attached only when the helper succeeded and produced data;
                // the "as string" cast leaves SerializedProperties null for non-string data.
                var extendedState = await GetExtendedPropertiesAsSerializedAsync(tape.IdClip, options);
                if (extendedState.Succeeded && extendedState.Data != null)
                {
                    content.SerializedProperties = extendedState.Data as string;
                }
                var state = new OperationResult(){ Data = content}.OperationSucceeded();
                return Json(state);
            }
            catch (Exception ex)
            {
                return Json(OperationResult.Failed(message: ex.Message));
            }
        }
        /// <summary>
        /// Returns the ContentPCDViewModel shape with the clip's stories, without extended
        /// properties or the duplicate-code suffix.
        /// </summary>
        [HttpGet("[action]/{id:guid}")]
        public async Task<IActionResult> ReadInfotapeBySyncIdAsync(Guid id, [FromServices] IOptionsSnapshot<SyncContentOptions> options)
        {
            try
            {
                var tape = await _store.FindAsync(i => i.SyncId == id);
                if (tape == null)
                {
                    return Json(OperationResult.Failed(message: $"Clip {id} not found"));
                }
                var storyStore = HttpContext.RequestServices.GetService<IStoryStore>();

                // GetService returns null when IStoryStore is not registered; the resulting
                // exception is caught below and reported as a failed result.
                var news = await storyStore.FindByClipIdAsync(tape.IdClip);
                var content = new ContentPCDViewModel(tape, _options.UnknownProgrammeId(tape.Section), news);
                var state = new OperationResult() { Data = content }.OperationSucceeded();
                return Json(state);
            }
            catch (Exception ex)
            {
                return Json(OperationResult.Failed(message: ex.Message));
            }
        }

        /// <summary>
        /// Looks the clip up by its numeric IdClip taken from the query string, then adds stories
        /// and extended properties like ReadByCodeAsync.
        /// </summary>
        [HttpGet("[action]")]
        public async Task<IActionResult> ReadByIdAsync(long id, [FromServices]IOptionsSnapshot<SyncContentOptions> options)
        {
            try
            {
                var tape = await _store.FindAsync(i => i.IdClip == id);
                if (tape == null)
                {
                    return Json(OperationResult.Failed(message: $"Clip {id} not found"));
                }

                var storyStore = HttpContext.RequestServices.GetService<IStoryStore>();

                var news = await storyStore.FindByClipIdAsync(tape.IdClip);
                var content = new ContentViewModel(tape, _options.UnknownProgrammeId(tape.Section), news);
                var extendedState = await GetExtendedPropertiesAsSerializedAsync(tape.IdClip, options);
                if (extendedState.Succeeded && extendedState.Data != null)
                {
                    content.SerializedProperties = extendedState.Data as string;
                }

                var state = new OperationResult(){ Data = content}.OperationSucceeded();
                return Json(state);
            }
            catch (Exception ex)
            {
                return Json(OperationResult.Failed(message: ex.Message));
            }
        }

        /// <summary>
        /// Looks the clip up by exact code; the remaining steps match ReadByIdAsync.
        /// </summary>
        [HttpGet("[action]")]
        public async Task<IActionResult> ReadByCodeAsync(string code, [FromServices]IOptionsSnapshot<SyncContentOptions> options)
        {
            try
            {
                var tape = await _store.FindAsync(i => i.Code == code);
                if (tape == null)
                {
                    return Json(OperationResult.Failed(message: "Clip " + code + " not found"));
                }
                var storyStore = HttpContext.RequestServices.GetService<IStoryStore>();

                var news = await storyStore.FindByClipIdAsync(tape.IdClip);
                var content = new ContentViewModel(tape,_options.UnknownProgrammeId(tape.Section), news);
                var extendedState = await GetExtendedPropertiesAsSerializedAsync(tape.IdClip, options); 
                if(extendedState.Succeeded && extendedState.Data != null)
                {
                    content.SerializedProperties = extendedState.Data as string;
                }

                var state = new OperationResult(){ Data = content}.OperationSucceeded();
                return Json(state);
            }
            catch (Exception ex)
            {
                return Json(OperationResult.Failed(message: ex.Message));
            }
        }

        /// <summary>
        /// Updates an existing clip when the body carries a known sync id, and otherwise creates a
        /// new clip under the programme named by ProgrammeId.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> UpdateOrCreateAsync([FromBody] ContentViewModel model)
        {
            if (ReadOnly == true)
            {
                return Json(OperationResult.Failed(message: "Api Readonly enabled"));
            }
            if (ModelState.IsValid)
            {
                // The update path copies only Code, Name and Description; a non-empty Id with no
                // matching clip falls through to creation, and that Id is reused as the new
                // SyncId.
                if (model.Id != Guid.Empty)
                {
                    var existing = _store.Query().FirstOrDefault(e => e.SyncId == model.Id);
                    if (existing != null)
                    {
                        existing.Code = model.Code;
                        existing.Name = model.Name;
                        existing.Description = model.Description;
                        var updated = await _store.UpdateAsync(existing);
                        if (updated.Succeeded)
                        {
                            // The reply is rebuilt from the updated entity without stories, so it
                            // reflects what was saved rather than the posted model.
                            return Json(new OperationResult() { Data = new ContentViewModel(existing, _options.UnknownProgrammeId(existing.Section), null) }.OperationSucceeded());
                        }
                        else
                        {
                            return Json(updated.ToJsonSafetyResult());
                        }
                    }
                }

                // All three ids start at 0, and 0 is used as the marker for "no programme
                // resolved".
                int section = 0;
                int masterClipId = 0;
                int typeId = 0;
                if (model.ProgrammeId != Guid.Empty)
                {
                    var programme = await _masterClipStore.FindAsync(p => p.SyncId == model.ProgrammeId);
                    if (programme != null)
                    {
                        section = programme.SectorId;
                        masterClipId = programme.Id;
                        typeId = programme.TypeId;
                    }
                }

                // Creation needs all three ids to be non-zero, so an empty ProgrammeId, an unknown
                // programme, or a programme with a zero sector, id or type fails here.
                if (section == 0 || masterClipId == 0 || typeId == 0)
                {
                    return Json(OperationResult.Failed(message: "Programme couldnot be found"));
                }

                // The real timecodes copy the posted timecodes, and a missing timecode defaults to
                // "00:00:00.00"; BroadcastDate keeps only its date part, and a CreatedDate of
                // DateTimeOffset.MinValue is treated as unset and stored as default.
                var (state, data) = await _store.AddAsync(new Infortape()
                {
                    SyncId = model.Id == Guid.Empty ? Guid.NewGuid() : model.Id,
                    Name = model.Name,
                    Code = model.Code,
                    DateToBroadcast = model.BroadcastDate?.Date,
                    Description = model.Description,
                    MasterClipId = masterClipId,
                    Section = section,
                    TypeId = typeId,
                    TcIn = model.TcIn ?? "00:00:00.00",
                    TcOut = model.TcOut ?? "00:00:00.00",
                    RealTcIn = model.TcIn ?? "00:00:00.00",
                    RealTcOut = model.TcOut ?? "00:00:00.00",
                    CreateDate = model.CreatedDate !=DateTimeOffset.MinValue ? model.CreatedDate.Date : default,
                    IsServer = 0,
                    IsVtr = 0
                });

                // The failed result from AddAsync is passed back through ToJsonSafetyResult, the
                // same way as a failed update.
                if (state.Succeeded)
                {
                    return Json(new OperationResult() {
                        Data = new ContentViewModel(data, _options.UnknownProgrammeId(data.Section), null)
                    }.OperationSucceeded());
                }
                else
                {
                    return Json(state.ToJsonSafetyResult());
                }
            }

            // Reached only when model binding or validation failed.
            return Json(OperationResult.Failed(message: "Model is invalid"));
        }

        /// <summary>
        /// The clip lookup only confirms that the clip exists; the returned checks come from the
        /// node work check store, matched by PostId equal to the clip id.
        /// </summary>
        [HttpGet("[action]")]
        public async Task<IActionResult> GetCensoredInfoAsync(long id,string[] names)
        {
            try
            {
                var tape = _store.QueryIncludeCensoredInfo()
                    .Where(i => i.IdClip == id)
                    .FirstOrDefault();
                if (tape == null)
                {
                    return Json(OperationResult.Failed(message: $"Clip {id} not found"));
                }

                // Only checks whose node key is listed in names are returned, so names
                // ["sx","vtv"] gives the checks for those two keys, and an empty array gives none.
                var nodeWorkChecks = await _nodeWorkCheckStore.FindAllAsync(n => n.PostId == id && names.Contains(n.NodeWork.NodeKey));
                // GetCensoredInfos returns a lazy Select, so the mapping runs when the JSON result
                // is serialized.
                var censoredInfos = GetCensoredInfos(nodeWorkChecks);                
                return Json(new OperationResult(){ Data = censoredInfos }.OperationSucceeded());
            }
            catch (Exception ex)
            {
                return Json(OperationResult.Failed(message: ex.Message));
            }
        }
        /// <summary>
        /// Same clip check as GetCensoredInfoAsync, but it returns every check for the clip and
        /// includes each node key in the output.
        /// </summary>
        [HttpGet("[action]")]
        public async Task<IActionResult> GetCensoredNodeKeyInfoAsync(long id)
        {
            try
            {
                var tape = _store.QueryIncludeCensoredInfo()
                    .Where(i => i.IdClip == id)
                    .FirstOrDefault();
                if (tape == null)
                {
                    return Json(OperationResult.Failed(message: $"Clip {id} not found"));
                }

                var nodeWorkChecks =await _nodeWorkCheckStore.FindAllAsync(n => n.PostId == id);
                var censoredInfos = GetCensoredNodeKeyInfos(nodeWorkChecks);
                return Json(new OperationResult() { Data = censoredInfos }.OperationSucceeded());
            }
            catch (Exception ex)
            {
                // Unlike the sibling actions, the exception object is passed into the failed
                // result as well as its message.
                return Json(OperationResult.Failed(ex, message: ex.Message));
            }
        }
        /// <summary>
        /// Reads the configured extended columns of one clip as a single JSON-shaped string, or
        /// returns success with no data when no columns are configured.
        /// </summary>
        private async Task<OperationResult> GetExtendedPropertiesAsSerializedAsync(long id, IOptionsSnapshot<SyncContentOptions> options)
        {
            try
            {
                if (options?.Value?.ExtendedColumns?.Any() == true)
                {

                    // For columns ["A","B"] this builds select top 1
                    // '{"A":"'+convert(nvarchar(500),isnull(A,''))+'","B":"'+convert(nvarchar(500),isnull(B,''))+'"}'
                    // from INFORTAPE where ID_CLIP = @id. Nulls become empty strings, and each
                    // value is cut to 500 characters.
                    var queryString = @"select top 1 '{" + string.Join(",", options.Value.ExtendedColumns.Select(c => $"\"{c}\":\"'+convert(nvarchar(500),isnull({c},'')) + '\"")) + "}' from INFORTAPE where ID_CLIP = @id";
                    var extendedString = await _store.GetExtendedPropertiesAsSerialized(id, queryString);
                    return new OperationResult { Data = extendedString }.OperationSucceeded();
                }

                // With no Data, the calling actions leave SerializedProperties untouched.
                return OperationResult.Success;
            }
            catch (Exception ex)
            {

                // Errors are returned rather than thrown, so a failed column read never fails the
                // calling action; the caller just skips the extra properties.
                return OperationResult.Failed(ex, message: null).ToJsonSafetyResult();
            }
        }

        /// <summary>
        /// Returns the bound Station2DataOptions values as JSON.
        /// </summary>
        public IActionResult Test()
        {

            return Json(_options);
        }

        /// <summary>
        /// Maps the names "sx", "vtv" and "vstv" to the clip's matching getter, each given
        /// IntToState. Other names are skipped, and a repeated name adds its entry again.
        /// </summary>
        IEnumerable<CensoredInfo> GetCensoredInfos(Infortape infortape, string[] names)
        {
            var censoredInfos = new List<CensoredInfo>();
            foreach (var name in names)
            {
                switch (name)
                {
                    case "sx":
                        censoredInfos.Add(infortape.GetSx(IntToState));
                        break;
                    case "vtv":
                        censoredInfos.Add(infortape.GetVtv(IntToState));
                        break;
                    case "vstv":
                        censoredInfos.Add(infortape.GetVstv(IntToState));
                        break;
                    default:
                        break;
                }
            }
            return censoredInfos;
        }

        /// <summary>
        /// A check with no checker gets UserId 0 and a null UserName; a missing NodeWork leaves
        /// Name null.
        /// </summary>
        IEnumerable<CensoredInfo> GetCensoredInfos(IEnumerable<NodeWorkCheck> nodeWorkChecks)
        {
            return nodeWorkChecks.Select(n => new CensoredInfo
            {
                Name = n.NodeWork?.NodeWorkName,
                Note = n.Comment,
                State = GetState(n.CheckStatus, n.NodeWork),
                UserId = n.CheckerId.GetValueOrDefault(),
                UserName = n.Checker?.UserName,
                DateTime = n.CheckDate
            });
        }

        /// <summary>
        /// Same mapping as GetCensoredInfos, plus the node key so callers can tell the checks
        /// apart.
        /// </summary>
        IEnumerable<CensoredNodeKeyInfo> GetCensoredNodeKeyInfos(IEnumerable<NodeWorkCheck> nodeWorkChecks)
        {
            return nodeWorkChecks.Select(n => new CensoredNodeKeyInfo
            {
                Name = n.NodeWork?.NodeWorkName,
                Key = n.NodeWork?.NodeKey,
                Note = n.Comment,
                State = GetState(n.CheckStatus, n.NodeWork),
                UserId = n.CheckerId.GetValueOrDefault(),
                UserName = n.Checker?.UserName,
                DateTime = n.CheckDate
            });
        }

        /// <summary>
        /// Compares the value with the configured approve values in a fixed order, and the first
        /// match wins. For example, with ApproveDoing and ApproveDone both set to 2, the value 2
        /// maps to Doing. Null and unmatched values map to Unknown.
        /// </summary>
        ActivityState IntToState(int? stateValue)
        {
            if (stateValue == null) return ActivityState.Unknown;
            if(stateValue == _options.ApproveDoing) return ActivityState.Doing;
            if (stateValue == _options.ApproveDone) return ActivityState.Done;
            if (stateValue == _options.ApproveError) return ActivityState.Error;
            if (stateValue == _options.ApproveWaiting) return ActivityState.Waiting;
            return ActivityState.Unknown;
        }

        /// <summary>
        /// Same ordered comparison as IntToState, but against the condition values of the check's
        /// own NodeWork, so each node work can use its own numbering.
        /// </summary>
        ActivityState GetState(int? stateValue, HDStation2.NodeWork nodeWork)
        {
            if (stateValue == null) return ActivityState.Unknown;
            if (stateValue == nodeWork.ConditionsDoing) return ActivityState.Doing;
            if (stateValue == nodeWork.ConditionsDone) return ActivityState.Done;
            if (stateValue == nodeWork.ConditionsError) return ActivityState.Error;
            if (stateValue == nodeWork.ConditionsWait) return ActivityState.Waiting;
            return ActivityState.Unknown;
        }
    }
}
