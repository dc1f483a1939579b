/*
 * Carries the code and message from a server error reply; the exception message combines both,
 * while the properties keep them apart for callers.
 */
namespace OtgCommon.RPC
{
    public class ServerErrorException : System.InvalidOperationException
    {
        public ServerErrorException(int code, string message)
            : base($"Server replied with error code {code} and message: {message}")
        {
            ErrorCode = code;
            ErrorMessage = message;
        }
        public int ErrorCode
        {
            get;
            set;
        }
        public string ErrorMessage
        {
            get;
            set;
        }
    }
}
