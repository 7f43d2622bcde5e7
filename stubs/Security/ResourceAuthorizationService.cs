// Stand-in for the Station security module (users, permissions; not in this code): grants every operation to
// administrators and refuses it to anybody else with an UnauthorizedAccessException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace JALRINIX.Station.Security
{
    public class ResourceAuthorizationService : IResourceAuthorizationService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public ResourceAuthorizationService(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public IEnumerable<IResourceAuthorizationHandler> Handlers { get; set; } = new IResourceAuthorizationHandler[0];

        public ClaimsPrincipal User => _httpContextAccessor.HttpContext?.User;

        public Task<IQueryable<TResource>> AuthorizeAsync<TResource>(ClaimsPrincipal claimsPrincipal,
            IQueryable<TResource> queryable, IEnumerable<IAuthorizationRequirement> requirements)
        {
            return Task.FromResult(IsGranted(claimsPrincipal) ? queryable : queryable.Where(r => false));
        }

        public Task<OperationResult> AuthorizeAsync<TResource>(ClaimsPrincipal claimsPrincipal,
            TResource resource, IEnumerable<IAuthorizationRequirement> requirements)
        {
            if (IsGranted(claimsPrincipal))
            {
                return Task.FromResult(OperationResult.Success);
            }
            var operations = string.Join(", ", requirements.OfType<Microsoft.AspNetCore.Authorization.Infrastructure.OperationAuthorizationRequirement>().Select(r => r.Name));
            return Task.FromResult(OperationResult.Failed(new UnauthorizedAccessException($"{claimsPrincipal?.Identity?.Name ?? "Anonymous"} may not {operations} {typeof(TResource).Name}")));
        }

        private static bool IsGranted(ClaimsPrincipal principal) => principal.IsAdministrator() || principal.IsGod();
    }
}
