/*
 * Defines shared requirement instances: CRUD operations, and Allow, Deny and Assignment
 * permissions. These are static fields that every caller shares, so reassigning one changes it
 * everywhere.
 */
using Microsoft.AspNetCore.Authorization.Infrastructure;

namespace JALRINIX.Station.Security
{
    public static class Operations
    {
        public static OperationAuthorizationRequirement Create = new OperationAuthorizationRequirement { Name = "Create" };
        public static OperationAuthorizationRequirement Read = new OperationAuthorizationRequirement { Name = "Read" };
        public static OperationAuthorizationRequirement Update = new OperationAuthorizationRequirement { Name = "Update" };
        public static OperationAuthorizationRequirement Delete = new OperationAuthorizationRequirement { Name = "Delete" };
    }

    public class PermissionRequirement : OperationAuthorizationRequirement
    {
        /// <summary>
        /// This overloads rather than overrides object.Equals and compares names
        /// case-insensitively. For example, Allow.Equals with Name "allow" is true. The argument
        /// and its Name must be non-null.
        /// </summary>
        public bool Equals(OperationAuthorizationRequirement operation) =>
            Name.ToLower() == operation.Name.ToLower();

        /// <summary>
        /// Allow is the requirement used by the action-authorization extension.
        /// </summary>
        public static PermissionRequirement Allow = new PermissionRequirement { Name = "Allow" };
        public static PermissionRequirement Deny = new PermissionRequirement { Name = "Deny" };
        public static PermissionRequirement Assignment = new PermissionRequirement { Name = "Assignment" };
    }
}
