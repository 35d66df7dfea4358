/*
 * Gives failed API requests one shared hub that publishes their exceptions to any listener.
 */
using System;

using Communication.Common.Api.Requests;

namespace Communication.Common.Api
{
    public sealed class ApiExceptionHandler
    {
        private static ApiExceptionHandler _Instance = new ApiExceptionHandler();

        private ApiExceptionHandler()
        {
        }

        public static ApiExceptionHandler GetInstance()
        {
            return _Instance ?? (_Instance = new ApiExceptionHandler());
        }

        /// <summary>
        /// Each report carries the exception and the failing request; with no subscribers the
        /// report is dropped.
        /// </summary>
        public event Action<(Exception exception, AbstractRequest request)> OnApiException;

        public void ReportException(Exception exception, AbstractRequest request)
        {
            OnApiException?.Invoke((exception, request));
        }
    }
}
