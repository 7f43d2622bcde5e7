/*
 * Extends an operation result with the job produced by registration.
 */
namespace JALRINIX.Station.Jobs.Models
{
    public class RegisterResult : JALRINIX.OperationResult
    {
        public Job Job { get; set; }
    }
}
