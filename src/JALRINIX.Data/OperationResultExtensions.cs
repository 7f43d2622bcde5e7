using System;

namespace JALRINIX
{
    public static class OperationResultExtensions
    {
        public static Guid GetGuid(this OperationResult result)
        {
            if (result?.Data != null && result.Data is Guid)
            {
                return (Guid)result.Data;
            }
            return Guid.Empty;
        }
        public static int GetInt(this OperationResult result)
        {
            if (result?.Data != null && result.Data is int)
            {
                return (int)result.Data;
            }
            return default;
        }
    }
}
