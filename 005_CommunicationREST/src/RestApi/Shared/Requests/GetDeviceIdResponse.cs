/*
 * Carries the device id: the string constructor marks success with Ok, while the status-code
 * constructor leaves DeviceId null.
 */
using Communication.Common.Api.Requests;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class GetDeviceIdResponse : AbstractResponse
    {
        public string DeviceId { get; }

        public GetDeviceIdResponse(string deviceId) : base(StatusCode.Success)
        {
            DeviceId = deviceId;
        }

        public GetDeviceIdResponse(StatusCode code) : base(code) { }
    }
}
