/*
 * Asks the boiler to switch its display language and reports which language it now uses. Process
 * routes the request through ApiClient. CreateResponse gives a status-only response for outcomes
 * that produced no data.
 */
using System.Threading;
using Communication.Common.Data;
using Communicator.Response;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.Common.Api.Requests.Lang
{
    public sealed class SetBoilerLanguageRequest : AbstractRequest
    {
        public Language Language { get; }
        public SetBoilerLanguageRequest(Language language, CancellationToken cancellationToken = default) : base(cancellationToken)
        {
            Language = language;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new SetBoilerLanguageResponse(statusCode);
        }
    }

    public sealed class SetBoilerLanguageResponse : AbstractResponse
    {
        public Language Language { get; }
        public bool LanguageChanged { get; }
        /// <summary>
        /// The status is always Success here, even when success is false. LanguageChanged tells
        /// whether the boiler switched, which is separate from whether the call itself worked.
        /// </summary>
        public SetBoilerLanguageResponse(Language language, bool success) : base(StatusCode.Success)
        {
            Language = language;
            LanguageChanged = success;
        }

        /// <summary>
        /// On this path Language is Language.Default rather than the requested language, so check
        /// the status before reading it.
        /// </summary>
        public SetBoilerLanguageResponse(StatusCode responseCode) : base(responseCode)
        {
            Language = Language.Default;
            LanguageChanged = false;
        }
    }
}
