/*
 * Holds custom claim type names, all sharing one prefix. They are static readonly rather than
 * const, so they are read at run time and cannot appear in attributes or switch labels.
 */
namespace JALRINIX.Station.Security
{
    public static class HDClaimTypes
    {
        public static readonly string GroupClaimType = "hd:station:resource:group";

        public static readonly string RoleClaimType = "hd:station:resource:role";

        public static readonly string ThemeClaimType = "hd:station:resource:theme";

        public static readonly string TimezoneClaimType = "hd:station:resource:timezone";

        public static readonly string OUClaimType = "hd:station:resource:org_unit";

        public static readonly string EmployeeIdClaimType =
            "hd:station:resource:employee_id";
    }
}
