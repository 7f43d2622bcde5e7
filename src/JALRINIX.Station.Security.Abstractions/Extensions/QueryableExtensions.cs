/*
 * Lets a query authorize itself fluently for the service's current user. When no service is given,
 * the query comes back unfiltered; otherwise the service extension applies the single requirement
 * through its handlers.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using static JALRINIX.Station.Security.ResourceAuthorizationServiceExtensions;

namespace JALRINIX.Station.Security
{
    public static class QueryableExtensions
	{
        public static async Task<IQueryable<T>> AuthorizeAsync<T>(this IQueryable<T> queryable,
            IResourceAuthorizationService resourceAuthorizationService, IAuthorizationRequirement operation)
			=> resourceAuthorizationService is null ? queryable : await resourceAuthorizationService.AuthorizeAsync(operation, queryable);
	}
}
