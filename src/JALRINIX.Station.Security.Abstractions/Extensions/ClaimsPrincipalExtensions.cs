/*
 * Reads single claim values from a principal without throwing. Each getter returns null when the
 * principal is null or the claim is missing, and takes the first matching claim when there are
 * several. The role checks return false for a null principal.
 */
using System.Security.Claims;

namespace JALRINIX.Station.Security
{
    public static class ClaimsPrincipalExtensions
    {
        public static string GetIdentifier(this ClaimsPrincipal principal) => principal is null ? 
			null : principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;

		public static string GetEmail(this ClaimsPrincipal principal) => principal is null ?
			null : principal.FindFirst(ClaimTypes.Email)?.Value;

		public static string GetGivenName(this ClaimsPrincipal principal) => principal is null ?
			null : principal.FindFirst(ClaimTypes.GivenName)?.Value;

		public static string GetName(this ClaimsPrincipal principal) => principal is null ?
			null : principal.FindFirst(ClaimTypes.Name)?.Value;

		/// <summary>
		/// Theme and time zone come from the custom claim types in HDClaimTypes rather than the
		/// standard ClaimTypes.
		/// </summary>
		public static string GetTheme(this ClaimsPrincipal principal) => 
			principal is null ? null : principal.FindFirst(HDClaimTypes.ThemeClaimType)?.Value;

		public static string GetTimeZone(this ClaimsPrincipal principal) => 
			principal is null ? null : principal.FindFirst(HDClaimTypes.TimezoneClaimType)?.Value;

		/// <summary>
		/// Because &amp;&amp; binds tighter than ||, the god role alone is enough and ignores
		/// GodEnabled. The fixed identifier, compared case-insensitively, counts only while the
		/// static SecurityOptions.GodEnabled is true.
		/// </summary>
		public static bool IsGod(this ClaimsPrincipal principal) => principal is null ? 
			false : principal.IsInRole("god") || string.Compare(principal.GetIdentifier(), "19F23E66-5FFA-4EDC-CD88-08D453C1F162", true) == 0 && SecurityOptions.GodEnabled;
		
		public static bool IsAdministrator(this ClaimsPrincipal principal) => principal is null ? 
			false : principal.IsInRole("administrators");

		public static string GetManagedOUId(this ClaimsPrincipal principal) => principal is null ? 
			null : principal.FindFirst(HDClaimTypes.OUClaimType)?.Value;

		public static string GetEmployeeId(this ClaimsPrincipal principal) => principal is null ? 
			null : principal.FindFirst(HDClaimTypes.EmployeeIdClaimType)?.Value;
	}
}
