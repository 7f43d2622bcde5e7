using System.Threading.Tasks;

namespace JALRINIX.Station.Security
{
    /// <summary>
    /// Verifying transmitter.
    /// </summary>
    public interface IVerifyEmailSender
    {
        /// <summary>
        /// Transmitter email authentication code.
        /// </summary>
        /// <param name="email"> Mailbox. </param>
        /// <param name="subject"> Subject. </param>
        /// <param name="message"> Message content. </param>
        Task SendEmailAsync(string email, string subject, string message);
    }
}
