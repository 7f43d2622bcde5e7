/*
 * Read a result's Data as a typed value, falling back when the result is null or holds another
 * type.
 */
using System;

namespace JALRINIX
{
    public static class OperationResultExtensions
    {
        public static Guid GetGuid(this OperationResult result)
        {
            if (result?.Data is Guid guid)
            {
                return guid;
            }
            return Guid.Empty;
        }
        public static int GetInt(this OperationResult result)
        {
            if (result?.Data is int number)
            {
                return number;
            }
            // Data that holds a boxed long 5 is not an int, so it yields 0 here, the same as a
            // missing result.
            return default;
        }
    }
}
