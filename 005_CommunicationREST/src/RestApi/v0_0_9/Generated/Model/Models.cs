using System;
using Newtonsoft.Json;

namespace Communication.REST.RestApi.v0_0_9.Generated.Model
{
    /// <summary>
    /// Versions of the device software and of the interfaces it speaks (GET /versions).
    /// </summary>
    internal class ModelVersion
    {
        [JsonProperty("softwareVersion")]
        public string SoftwareVersion { get; set; }

        [JsonProperty("restApiVersion")]
        public string RestApiVersion { get; set; }

        [JsonProperty("modelApiProtocolVersion")]
        public string ModelApiProtocolVersion { get; set; }

        [JsonProperty("modelApiDataVersion")]
        public string ModelApiDataVersion { get; set; }
    }

    /// <summary>
    /// Unique id of the device (GET /deviceId).
    /// </summary>
    internal class DeviceId
    {
        [JsonProperty("deviceId")]
        public string _DeviceId { get; set; }
    }

    /// <summary>
    /// Date and time of the device clock (GET and PUT /dateTime).
    /// </summary>
    internal class DateTimeDto
    {
        public DateTimeDto(DateTime dateTime, string timeZone)
        {
            DateTime = dateTime;
            TimeZone = timeZone;
        }

        [JsonProperty("dateTime")]
        public DateTime DateTime { get; set; }

        [JsonProperty("timeZone", NullValueHandling = NullValueHandling.Ignore)]
        public string TimeZone { get; set; }
    }

    /// <summary>
    /// Answer of operations that return nothing but success.
    /// </summary>
    internal class SuccessRsp
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
    }

    /// <summary>
    /// Session of a paired client (POST /login): the token for further requests and the websocket
    /// for pushed changes.
    /// </summary>
    internal class LoginResponse
    {
        [JsonProperty("bearerToken")]
        public string BearerToken { get; set; }

        [JsonProperty("websocketUrl")]
        public string WebsocketUrl { get; set; }
    }

    /// <summary>
    /// First step of pairing (POST /startPairing): the API key of this client and the code to pair
    /// with.
    /// </summary>
    internal class StartPairingResponse
    {
        [JsonProperty("x-api-key")]
        public string XApiKey { get; set; }

        [JsonProperty("pairingCode")]
        public string PairingCode { get; set; }
    }

    /// <summary>
    /// Second step of pairing (POST /pair): the certificate the device will present (PEM).
    /// </summary>
    internal class PairResponse
    {
        [JsonProperty("serverCertificate")]
        public string ServerCertificate { get; set; }
    }

    /// <summary>
    /// A serialized Model-API message, sent and answered through POST /modelApi.
    /// </summary>
    internal class ModelApiMessage
    {
        public ModelApiMessage(string message)
        {
            Message = message;
        }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Answer of GET /available; none of its fields is read.
    /// </summary>
    internal class UpdateAvailable
    {
    }

    /// <summary>
    /// Answer of GET /KEMVersion; none of its fields is read.
    /// </summary>
    internal class KEMVersions
    {
    }

    /// <summary>
    /// State a terminal reports with POST /reportTerminal; nothing builds one.
    /// </summary>
    internal class ReportTerminalState
    {
    }
}
