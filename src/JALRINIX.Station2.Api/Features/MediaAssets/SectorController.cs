/*
 * Serves sector records from an injected store as JSON. Three read actions look one up by sync id,
 * numeric id or external code, and turn any exception into a 500 response carrying a failed
 * result. The POST action upserts by sync id. It answers the read-only option, an invalid model
 * and store failures with JSON failure results rather than error status codes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JALRINIX.Data;
using JALRINIX.Station.Sync.Api;
using HDStation2;
using HDStation2.Data;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace JALRINIX.Station2.Features.MediaAssets
{
  [Area( "Station2" )]
  public class SectorController : Controller
  {
    /// <summary>
    /// Reads the snapshot on each access, so the flag follows the options bound for the current
    /// request.
    /// </summary>
    bool ReadOnly => _optionAccessor.Value.Readonly;
    ISectorStore _store;
    IOptionsSnapshot<SyncApiOptions> _optionAccessor;

    public SectorController( ISectorStore store, IOptionsSnapshot<SyncApiOptions> snapshot )
    {
      _store = store;
      _optionAccessor = snapshot;
    }


    public async Task<IActionResult> ReadBySyncIdAsync( Guid id )
    {
      try
      {
        var content = await _store.FindAsync( i => i.SyncId == id );

        return Json( content );
      }
      catch (Exception ex)
      {
        return StatusCode( 500, OperationResult.Failed( ex ).ToJsonSafetyResult() );
      }
    }


    public async Task<IActionResult> ReadByIdAsync( int id )
    {
      try
      {
        var content = await _store.FindAsync( i => i.Id == id );

        return Json( content );
      }
      catch (Exception ex)
      {
        return StatusCode( 500, OperationResult.Failed( ex ).ToJsonSafetyResult() );
      }
    }


    public async Task<IActionResult> ReadByCodeAsync( string code )
    {
      try
      {
        var content = await _store.FindAsync( i => i.ExternalCode == code );

        return Json( content );
      }
      catch (Exception ex)
      {
        return StatusCode( 500, OperationResult.Failed( ex ).ToJsonSafetyResult() );
      }
    }


    [HttpPost( "[area]/[controller]/[action]" )]
    public async Task<IActionResult> UpdateOrCreateAsync( [FromBody] Sector model )
    {
      // Checked before model validation, so an invalid body still gets the read-only message.
      if (ReadOnly)
      {
        return Json( OperationResult.Failed( null, "Api Readonly enabled" ) );
      }

      if (ModelState.IsValid)
      {
        // Matches on SyncId only, so posting a known sync id updates that record instead of adding
        // a duplicate.
        var existing = _store.Query().FirstOrDefault( e => e.SyncId == model.SyncId );

        if (existing != null)
        {
          // Only ExternalCode and Name are copied; other posted fields are ignored for existing
          // records.
          existing.ExternalCode = model.ExternalCode;
          existing.Name = model.Name;
          
          var state = await _store.UpdateAsync( existing );

          if (state.Succeeded)
            return Json( new OperationResult { Data = existing }.OperationSucceeded() );
          else
            return Json( state.ToJsonSafetyResult() );
        }

        // Reached only when no record has this SyncId; the store's returned entity is sent back,
        // not the posted model.
        var (state2, data) = await _store.AddAsync( model );

        if (state2.Succeeded)
          return Json( new OperationResult { Data = data }.OperationSucceeded() );
        else
          return Json( state2.ToJsonSafetyResult() );
      }
      else
        return Json( OperationResult.Failed( null, "Model is invalid" ) );
    }
  }
}
