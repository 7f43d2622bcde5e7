/*
 * Reports whether a result failed with UnauthorizedAccessException or a subclass of it.
 */
namespace JALRINIX.Station.Security
{
    using System;

    public static class OperationResultExtensions
    {
        public static bool IsUnauthorized(this OperationResult result) => result.Exception is not null && typeof(UnauthorizedAccessException).IsAssignableFrom(result.Exception.GetType());
	}
}
