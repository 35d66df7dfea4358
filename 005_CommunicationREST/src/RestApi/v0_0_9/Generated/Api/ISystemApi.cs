/*
 * Declares the system endpoints as a contract in a blocking and an asynchronous set, which
 * ISystemApi joins into one interface. Each operation comes as a pair: the plain call returns the
 * reply body, and its WithHttpInfo twin returns the same body wrapped in ApiResponse. Every call
 * takes an optional request id that defaults to null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Communication.REST.RestApi.v0_0_9.Generated.Client;
using Communication.REST.RestApi.v0_0_9.Generated.Model;

namespace Communication.REST.RestApi.v0_0_9.Generated.Api
{
    /// <summary>
    /// Blocking operations of the system endpoints (/dateTime, /deviceId, /versions).
    /// </summary>
    internal interface ISystemApiSync : IApiAccessor
    {
        DateTimeDto GetDateTime(Guid? xRequestID = null);
        ApiResponse<DateTimeDto> GetDateTimeWithHttpInfo(Guid? xRequestID = null);
        DeviceId GetDeviceId(Guid? xRequestID = null);
        ApiResponse<DeviceId> GetDeviceIdWithHttpInfo(Guid? xRequestID = null);
        ModelVersion GetVersions(Guid? xRequestID = null);
        ApiResponse<ModelVersion> GetVersionsWithHttpInfo(Guid? xRequestID = null);
        /// <summary>
        /// Only the date and time can be written; the write takes a DateTimeDto and answers with a
        /// SuccessRsp rather than with the new value.
        /// </summary>
        SuccessRsp PutDateTime(DateTimeDto dateTimeDto, Guid? xRequestID = null);
        ApiResponse<SuccessRsp> PutDateTimeWithHttpInfo(DateTimeDto dateTimeDto, Guid? xRequestID = null);
    }

    /// <summary>
    /// Asynchronous operations of the system endpoints.
    /// </summary>
    internal interface ISystemApiAsync : IApiAccessor
    {
        /// <summary>
        /// The asynchronous calls mirror the blocking ones one for one, adding a cancellation token
        /// that defaults to none.
        /// </summary>
        Task<DateTimeDto> GetDateTimeAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<ApiResponse<DateTimeDto>> GetDateTimeWithHttpInfoAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<DeviceId> GetDeviceIdAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<ApiResponse<DeviceId>> GetDeviceIdWithHttpInfoAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<ModelVersion> GetVersionsAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<ApiResponse<ModelVersion>> GetVersionsWithHttpInfoAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<SuccessRsp> PutDateTimeAsync(DateTimeDto dateTimeDto, Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<ApiResponse<SuccessRsp>> PutDateTimeWithHttpInfoAsync(DateTimeDto dateTimeDto, Guid? xRequestID = null, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Empty on purpose: it only combines the two sets so that a single reference offers both the
    /// blocking and the asynchronous calls.
    /// </summary>
    internal interface ISystemApi : ISystemApiSync, ISystemApiAsync
    {
    }
}
