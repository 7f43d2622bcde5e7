using System;

namespace JALRINIX
{
    /// <summary>
    /// The result of an operation: succeeded or failed, with a message, data and the exception that made it fail.
    /// </summary>
    public class OperationResult
    {
        public bool Succeeded { get; set; }
        public string Message { get; set; }
        public string ViewMessage { get; set; }
        public object Data { get; set; }
        public Exception Exception { get; set; }

        /// <summary>
        /// A new instance on every get, so changing one result never touches another.
        /// </summary>
        public static OperationResult Success => new OperationResult { Succeeded = true };

        public static OperationResult Failed(Exception exception = null, string message = null, string viewMessage = null)
        {
            // Succeeded stays false; the message falls back to the exception's message.
            return new OperationResult { Exception = exception, Message = message ?? exception?.Message, ViewMessage = viewMessage };
        }

        public OperationResult OperationSucceeded()
        {
            Succeeded = true;
            return this;
        }

        public void ThrowIfNotSuccess()
        {
            if (!Succeeded)
            {
                // Throws the stored exception itself when there is one, else a new one with the
                // ToString text.
                throw Exception ?? new Exception(ToString());
            }
        }

        /// <summary>
        /// The same result without the exception object, so that it can be written as JSON.
        /// </summary>
        public OperationResult ToJsonSafetyResult()
        {
            // The exception's message is kept before the exception is dropped. This changes and
            // returns this instance, not a copy.
            Message = Message ?? Exception?.Message;
            Exception = null;
            return this;
        }

        public override string ToString()
        {
            // Order: Message, exception message, ViewMessage, then "Succeeded" or "Failed".
            return Message ?? Exception?.Message ?? ViewMessage ?? (Succeeded ? "Succeeded" : "Failed");
        }
    }
}
