/*
 * Builds a lowercased claim type as the handler prefix joined by '#' to the requirement names. For
 * example, prefix Doc with Read gives doc#read. A null handler gives null, and an empty
 * requirement list leaves a trailing '#'.
 */
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.Station.Security
{
	using Microsoft.AspNetCore.Authorization.Infrastructure;

	public static class ResourceAuthorizationHandlerExtensions
	{
		public static Task<string> GetClaimTypeAsync(this IResourceAuthorizationHandler handler, 
			params OperationAuthorizationRequirement[] requirement) => Task.FromResult(handler is null ? null : $"{handler.ClaimPrefix}#{string.Join("#", requirement.Select(r => r.Name).ToList())}".ToLower());
		
	}
}
