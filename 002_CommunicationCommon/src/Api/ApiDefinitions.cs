using System.IO.Ports;

namespace Communication.Common.Api
{
    public static class ApiDefinitions
    {

        /// <summary>
        /// Default conservative api timeout for local requests
        /// </summary>
        public const int DEFAULT_TIMEOUT_MS = 2000;

        /// <summary>
        /// For non UI-blocking requests which can afford to have higher conservative timeouts (like BoilerImageGetTest)
        /// </summary>
        public const int LONG_TIMEOUT_LEGACY_MS = 6000;

        /// <summary>
        /// Default api timeout for local requests on NXG controllers (due to the higher latency between our client side and the controller application).
        /// </summary>
        public const int DEFAULT_TIMEOUT_NXG_MS = 15000;

        /// <summary>
        /// For non UI-blocking requests which can afford to have higher conservative timeouts on NXG controllers
        /// </summary>
        public const int LONG_TIMEOUT_NXG_MS = 30000;

        /// <summary>
        /// Which timeout is used when trying to initial connect to the boiler
        /// </summary>
        public const int CONNECT_TIMEOUT_MS = 8000;

        /// <summary>
        /// Maximum retry count
        /// </summary>
        public const int RETRIES = 3;

        /// <summary>
        /// The Baud rate of the Serial Port used to communicate to the boiler by default
        /// </summary>
        public const int BAUD_RATE = 57600;

        /// <summary>
        /// The Data Bits of the Serial Port used to communicate to the boiler by default
        /// </summary>
        public const int DATA_BITS = 8;

        /// <summary>
        /// The Stop Bits of the Serial Port used to communicate to the boiler by default
        /// </summary>
        public const StopBits STOP_BITS = StopBits.One;

        /// <summary>
        /// The Parity of the Serial Port used to communicate to the boiler by default
        /// </summary>
        public const Parity PARITY = Parity.None;

        /// <summary>
        /// The default IP-Port on which the boiler-controller communication API listens for incoming TCP connections on legacy controllers. 
        /// </summary>
        public const ushort DEFAULT_IP_PORT_LEGACY = 20_001;
        
        /// <summary>
        /// The default IP-Port on which the boiler-controller communication API listens for incoming TCP connections on NXG controllers.
        /// </summary>
        public const ushort DEFAULT_IP_PORT_NXG = 8080;

        /// <summary>
        /// Backoff times in milliseconds to use between retries
        /// </summary>
        private static readonly int[] RETRY_BACKOFF_MS = {50, 250, 500, 1000, 2000};

        /// <summary>
        /// Get sleep backup delay for specific retry.
        /// </summary>
        /// <param name="retry">
        ///     Retry number <c>(> 0)</c>.
        /// </param>
        /// <returns>
        ///     Sleep time in milliseconds.
        /// </returns>
        public static int GetRetryBackoffTime(int retry)
        {
            // Zero indexed
            retry--;

            // Handle edge cases
            if (retry < 0)
            {
                return RETRY_BACKOFF_MS[0];
            }

            if (retry > RETRY_BACKOFF_MS.Length - 1)
            {
                return RETRY_BACKOFF_MS[RETRY_BACKOFF_MS.Length - 1];
            }

            return RETRY_BACKOFF_MS[retry];
        }

    }
}
