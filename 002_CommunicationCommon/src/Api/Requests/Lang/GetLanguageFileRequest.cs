/*
 * Asks the boiler for the text table of one language and returns it as a map from TextId to
 * string. Process passes the request to ApiClient.ProcessRequest, whose overload is chosen by this
 * request's type. CreateResponse builds a response that carries only a status code.
 */
using System.Collections.Generic;
using System.Threading;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communicator.Response;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.Common.Api.Requests.Lang
{
    public sealed class GetLanguageFileRequest : AbstractRequest
    {
        public GetLanguageFileRequest(Language language, CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
            Language = language;
        }

        public Language Language { get; }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new GetLanguageFileResponse(statusCode);
        }
    }

    public sealed class GetLanguageFileResponse : AbstractResponse
    {
        public IReadOnlyDictionary<TextId, string> Texts { get; }

        /// <summary>
        /// This constructor uses the parameterless base constructor, so the status comes from
        /// AbstractResponse's default.
        /// </summary>
        public GetLanguageFileResponse(IReadOnlyDictionary<TextId, string> texts)
        {
            Texts = texts;
        }

        public GetLanguageFileResponse(StatusCode responseCode)
            : base(responseCode)
        {
            // On a status-only response Texts is an empty dictionary, never null, so callers can
            // enumerate it without a null check.
            Texts = new Dictionary<TextId, string>(0);
        }
    }
}
