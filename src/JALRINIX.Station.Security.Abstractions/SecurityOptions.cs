/*
 * Holds security settings. The name setters ignore blank input, the employee flag depends on the
 * master-group flag, and a static switch governs the fixed god identifier.
 */
namespace JALRINIX.Station.Security
{
    public class SecurityOptions
    {
        #region Fields
        private string _connectionName = "Security";
        private string _schemaName = "Security";
        private bool _useEmployee = true;
        #endregion

        #region Properties
        public string ConnectionName
        {
            get => _connectionName;
            // Null, empty or whitespace values are ignored, so the previous value, "Security" by
            // default, is kept. SchemaName behaves the same way.
            set => _connectionName = string.IsNullOrWhiteSpace(value) ? _connectionName : value;
        }

        public string SchemaName
        {
            get => _schemaName;
            set => _schemaName = string.IsNullOrWhiteSpace(value) ? _schemaName : value;
        }

        public bool UseMasterGroup { get; set; }

        /// <summary>
        /// Returns false whenever UseMasterGroup is true, whatever was assigned. For example,
        /// setting both to true reads back false.
        /// </summary>
        public bool UseEmployee { get => _useEmployee && !UseMasterGroup; set => _useEmployee = value; }

        public bool DisableGod { get; set; }

        /// <summary>
        /// This is static, so it is shared by all instances and read directly by
        /// ClaimsPrincipalExtensions.IsGod.
        /// </summary>
        public static bool GodEnabled { get; set; } = true;
		#endregion
	}
}
