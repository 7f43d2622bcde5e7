/*
 * Defines the service contract. It holds a settable handler list and a default User that the
 * extension overloads authorize as. Its two core methods either filter a query for a principal and
 * requirements, or check one resource and return an OperationResult.
 */
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace JALRINIX.Station.Security
{
    public interface IResourceAuthorizationService
    {
		IEnumerable<IResourceAuthorizationHandler> Handlers { get; set; }
		ClaimsPrincipal User { get; }

		Task<IQueryable<TResource>> AuthorizeAsync<TResource>(ClaimsPrincipal claimsPrincipal,
            IQueryable<TResource> queryable, IEnumerable<IAuthorizationRequirement> requirements);

        Task<OperationResult> AuthorizeAsync<TResource>(ClaimsPrincipal claimsPrincipal,
            TResource resource, IEnumerable<IAuthorizationRequirement> requirements);
	}
}
