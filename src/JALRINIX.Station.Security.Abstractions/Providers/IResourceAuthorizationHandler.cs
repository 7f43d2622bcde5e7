/*
 * Defines authorization handlers that also filter queries. ClaimPrefix is the start of the claim
 * types built by GetClaimTypeAsync. The generic form narrows an IQueryable to what a principal may
 * access under the given requirements.
 */
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace JALRINIX.Station.Security
{
    public interface IResourceAuthorizationHandler : IAuthorizationHandler
    {
        string ClaimPrefix { get; }
    }

    public interface IResourceAuthorizationHandler<TResource> : IResourceAuthorizationHandler, IAuthorizationHandler
    {
        Task<IQueryable<TResource>> HandleQueryableAuthorizeAsync(ClaimsPrincipal claimsPrincipal,
            IQueryable<TResource> queryable, IEnumerable<IAuthorizationRequirement> requirements);
    }
}
