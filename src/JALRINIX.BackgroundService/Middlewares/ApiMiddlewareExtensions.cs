/*
 * Adds ApiMiddleware to the ASP.NET Core pipeline at the point where this call is made relative to
 * other Use calls.
 */
using JALRINIX.BackgroundService.Middlewares;
using Microsoft.AspNetCore.Builder;

namespace Microsoft.AspNetCore.Builder
{
    public static class ApiMiddlewareExtensions
    {
        public static IApplicationBuilder UseBgserviceApiMiddleware(
            this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ApiMiddleware>();
        }
    }
}
