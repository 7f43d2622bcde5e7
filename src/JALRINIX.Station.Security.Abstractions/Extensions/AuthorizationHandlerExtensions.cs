/*
 * Decides by reflection whether an authorization handler handles a given resource type. Both
 * overloads run the same check, one for plain handlers and one for resource handlers. The search
 * walks up the class chain and never looks at implemented interfaces.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;

namespace JALRINIX.Station.Security
{
    public static class AuthorizationHandlerExtensions
    {
        public static bool IsHandlerForResource<TResource>(this IAuthorizationHandler handler)
        {
            // Starts at the runtime type and climbs base classes until object's null base type;
            // non-generic types return an empty argument array and are skipped.
            for (Type type = handler.GetType(); type != null; type = type.BaseType)
            {
                Type[] arguments = type.GetGenericArguments();

                // Only the first two generic arguments count: a requirement type, then TResource
                // or a subtype of it. For example, a handler deriving from
                // AuthorizationHandler<OperationAuthorizationRequirement, Document> matches
                // TResource Document.
                if (arguments.Count() >= 2
                    && typeof(IAuthorizationRequirement).IsAssignableFrom(arguments[0])
                    && typeof(TResource).IsAssignableFrom(arguments[1]))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsHandlerForResource<TResource>(this IResourceAuthorizationHandler handler)
        {
            for (Type type = handler.GetType(); type != null; type = type.BaseType)
            {
                Type[] arguments = type.GetGenericArguments();

                if (arguments.Count() >= 2
                    && typeof(IAuthorizationRequirement).IsAssignableFrom(arguments[0])
                    && typeof(TResource).IsAssignableFrom(arguments[1]))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
