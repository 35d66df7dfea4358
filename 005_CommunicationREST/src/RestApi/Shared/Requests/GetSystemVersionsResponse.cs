/*
 * Reports four versions: software, REST API, model API protocol and model API data. The
 * four-argument constructor always sets Ok and stores each value as given, nulls included. The
 * status-code constructor leaves all four null, so the versions are present only on the Ok path.
 */
using System;
using Communication.Common.Api.Requests;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class GetSystemVersionsResponse : AbstractResponse
    {
        public Version SoftwareVersion { get; }

        public Version RestApiVersion { get; }

        public Version ModelApiProtocolVersion { get; }

        public Version ModelApiDataVersion { get; }

        public GetSystemVersionsResponse(
            Version softwareVersion, Version restApiVersion, Version modelApiProtocolVersion, 
            Version modelApiDataVersion) : base(StatusCode.Success)
        {
            SoftwareVersion = softwareVersion;
            RestApiVersion = restApiVersion;
            ModelApiProtocolVersion = modelApiProtocolVersion;
            ModelApiDataVersion = modelApiDataVersion;
        }

        public GetSystemVersionsResponse(StatusCode code) : base(code) { }
    }
}
