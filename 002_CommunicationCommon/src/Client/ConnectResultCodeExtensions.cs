/*
 * Classifies connection result codes: Init, Success and Cancelled count as non-errors, and every
 * other code, through the default branch, counts as an error.
 */
namespace Communication.Common.Client
{
    public static class ConnectResultCodeExtensions
    {

        public static bool IsError(this ConnectResultCode connectResult)
        {
            switch (connectResult)
            {
                case ConnectResultCode.Init:
                case ConnectResultCode.Success:
                case ConnectResultCode.Cancelled:
                    return false;

                default:
                    return true;
            }
        }

    }
}
