/*
 * Provides single-requirement overloads over the service's two core AuthorizeAsync methods. Each
 * one wraps the requirement in a one-element array. The Query overloads authorize as service.User,
 * and the ClaimsPrincipal overloads authorize as the principal passed in. The Action overload
 * turns an area, controller and action into a permission check.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace JALRINIX.Station.Security
{
    public static class ResourceAuthorizationServiceExtensions
    {
        #region Query
        /// <summary>
        /// For an IQueryable argument, this overload is chosen over the generic resource one, so
        /// the query is filtered instead of authorized as a single object.
        /// </summary>
        public static async Task<IQueryable<TResource>> AuthorizeAsync<TResource>(this IResourceAuthorizationService service,
            IAuthorizationRequirement operation, IQueryable<TResource> queryable) => await service.AuthorizeAsync(service.User, queryable, new[] { operation });

        public static async Task<OperationResult> AuthorizeAsync<TResource>(this IResourceAuthorizationService service,
            IAuthorizationRequirement operation, TResource resource) => await service.AuthorizeAsync(service.User, resource, new[] { operation });
		#endregion

		#region ClaimsPrincipal
		public static async Task<IQueryable<TResource>> AuthorizeAsync<TResource>(this IResourceAuthorizationService service,
            ClaimsPrincipal claimsPrincipal, IAuthorizationRequirement operation, IQueryable<TResource> queryable) =>
            await service.AuthorizeAsync(claimsPrincipal, queryable, new[] { operation });

        public static async Task<OperationResult> AuthorizeAsync<TResource>(this IResourceAuthorizationService service,
            ClaimsPrincipal claimsPrincipal, IAuthorizationRequirement operation, TResource resource) =>
            await service.AuthorizeAsync(claimsPrincipal, resource, new[] { operation });
		#endregion

		#region Action
		/// <summary>
		/// Checks PermissionRequirement.Allow against an ActionModel for service.User and keeps
		/// only Succeeded. For example, ("Index", "Home", null) is true only if the handlers grant
		/// Allow for that action.
		/// </summary>
		public static async Task<bool> AuthorizeAsync(this IResourceAuthorizationService service, string action, string controller, string area) =>
			(await service.AuthorizeAsync<ActionModel>(PermissionRequirement.Allow,
				new ActionModel { ActionName = action, ControllerName = controller, AreaName = area })).Succeeded;
		#endregion
	}
}
