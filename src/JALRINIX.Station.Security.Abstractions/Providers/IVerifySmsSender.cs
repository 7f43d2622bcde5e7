using System.Threading.Tasks;

namespace JALRINIX.Station.Security
{
    /// <summary>
    ///Verifying transmitter.
    /// </summary>
    public interface IVerifySmsSender
    {
        /// <summary>
        ///Transmitter SMS authentication code.
        /// </summary>
        /// <param name="number"> phone number. </param>
        /// <param name="message"> Message content. </param>
        Task SendSmsAsync(string number, string message);
    }
}
