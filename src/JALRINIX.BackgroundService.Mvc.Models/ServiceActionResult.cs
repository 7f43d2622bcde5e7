/*
 * Carries the message text returned by the service control actions.
 */
namespace JALRINIX.BackgroundService.Mvc.Models
{
    public class ServiceActionResult
    {
        public string Message { get; set; }
    }
}
