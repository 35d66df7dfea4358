/*
 * Base for API requests: subclasses do the work in Process, while callers use ProcessRequest,
 * which turns any thrown exception into a response with a status code instead of letting it
 * escape.
 */
using System;
using System.Threading;

using Communicator.Request;
using Communicator.Response;

using Logging;

namespace Communication.Common.Api.Requests
{

    public abstract class AbstractRequest : IRequestDecorator
    {
        /// <summary>
        /// Gets or sets the cancellation token.
        /// </summary>
        /// <value>The instance of <see cref="CancellationToken"/>.</value>
        public CancellationToken CancellationToken { get; set; }

        public IBoilerApi ApiClient { get; internal set; }

        /// <summary>
        /// The protected method containing the actual processing. ProcessRequest() is wrapping this with some generic exception handling.
        /// </summary>
        protected abstract IResponse Process();

        /// <summary>
        /// Subclasses build a response of their own type for a failure status; because it is
        /// internal, only types in this assembly can become concrete requests.
        /// </summary>
        internal abstract IResponse CreateResponse(ResponseState.StatusCode statusCode);

        public IResponse ProcessRequest()
        {
            try
            {
                return Process();
            }
            catch (Exception e)
            {
                return HandleRequestException(e);
            }
        }

        private IResponse HandleRequestException(Exception e)
        {
            var typeName = GetType().Name;

            // Cancellation is expected, so it is logged as a warning, returns Cancelled and is not
            // reported.
            if (e is OperationCanceledException)
            {
                Logger.Default().Warn($"[{nameof(ProcessRequest)}] The request '{typeName}' was cancelled.");
                return CreateResponse(ResponseState.StatusCode.Cancelled);
            }

            Logger.Default().Fatal($"[{nameof(ProcessRequest)}] The request '{typeName}' has thrown an exception!", e);

            // Other failures are also published to ApiExceptionHandler subscribers along with this
            // request.
            ApiExceptionHandler.GetInstance()
                .ReportException(e, this);

            return CreateResponse(ResponseState.StatusCode.UnknownError);
        }

        public AbstractRequest(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }

    }
}
