/*
 * Extends HttpResult with one settable Job carried alongside the call's outcome.
 */
namespace JALRINIX.BackgroundService
{
    using JALRINIX.Station.Jobs;

    /// <summary>
    /// RegisterResult
    /// </summary>
    public class RegisterResult : HttpResult
    {
        public Job Job { get; set; }   
        
    }
}
