/*
 * Exposes the current user's claims principal and identifier as a Guid.
 */
using System;
using System.Security.Claims;

namespace JALRINIX.Station.Security
{
    public interface ICurrentUserAccessor
    {
        ClaimsPrincipal ClaimsPrincipal { get; }
		Guid UserId { get; }
	}
}
