/*
 * Produces extra claims for a user from the claims gathered so far, and exposes a Priority.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace JALRINIX.Station.Security
{
    public interface IResourceClaimsFactory<TUser> where TUser : class
    {
        Task<IEnumerable<Claim>> GenerateClaimsAsync(TUser user, List<Claim> claims);

		Priority Priority { get; }
    }
}
