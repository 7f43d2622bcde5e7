/*
 * Builds claim-type strings from operation names and compares operations by name, ignoring case.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using System.Linq;

namespace JALRINIX.Station.Security
{
    public static class OperationAuthorizationRequirementExtensions
    {
        /// <summary>
        /// A null or blank operation returns the prefix unchanged and not lowercased. Otherwise the
        /// extra operations are appended with '#' and the whole string is lowercased, so prefix Doc
        /// with Read and Update gives doc#read#update.
        /// </summary>
        public static string GetClaimType(this OperationAuthorizationRequirement operation, string claimPrefix, params OperationAuthorizationRequirement[] operations) => operation is null || string.IsNullOrWhiteSpace(operation.Name) ? claimPrefix : $"{claimPrefix}#{operation.Name}{(operations is null || operations.Length == 0 ? "" : "#" + string.Join("#", operations.Select(r => r.Name)))}".ToLower();

		/// <summary>
		/// Both arguments and their names must be non-null, or ToLower throws.
		/// </summary>
		public static bool IsEquals(this OperationAuthorizationRequirement operation, OperationAuthorizationRequirement other) =>
			operation.Name.ToLower() == other.Name.ToLower();

		public static bool IsEquals(this OperationAuthorizationRequirement operation, PermissionRequirement other) =>
			operation.Name.ToLower() == other.Name.ToLower();
	}
}
