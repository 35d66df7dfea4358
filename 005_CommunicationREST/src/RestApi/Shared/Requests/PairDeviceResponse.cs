/*
 * Holds pairing results, an API key and a server certificate, which are set together only by the
 * constructor that marks the status Ok. The status-code constructor leaves both null, so readers
 * must check the status first.
 */
using Communication.Common.Api.Requests;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class PairDeviceResponse : AbstractResponse
    {
        public string ApiKey { get; }

        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; }

        public PairDeviceResponse(
            string apiKey,
            System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate) : base(StatusCode.Success)
        {
            ApiKey = apiKey;
            Certificate = serverCertificate;
        }

        public PairDeviceResponse(StatusCode code) : base(code) { }
    }
}
