/*
 * Drops a trailing Async from action names, so GetQueueAsync is exposed as GetQueue.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace JALRINIX.BackgroundService.Mvc
{
    public class AsyncActionNameConvention : IActionModelConvention
    {
        public void Apply(ActionModel action)
        {
            if (action.ActionName.EndsWith("Async"))
            {
                // Five is the length of Async.
                action.ActionName = action.ActionName.Substring(0, action.ActionName.Length - 5);
            }
        }
    }
}
