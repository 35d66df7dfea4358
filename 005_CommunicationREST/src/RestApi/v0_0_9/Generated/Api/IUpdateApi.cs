/*
 * Declares the update endpoints as a contract in a blocking and an asynchronous set, which
 * IUpdateApi joins into one interface. Each operation comes as a plain call returning the reply
 * body and a WithHttpInfo twin returning it wrapped in ApiResponse, and each takes an optional
 * request id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Communication.REST.RestApi.v0_0_9.Generated.Client;
using Communication.REST.RestApi.v0_0_9.Generated.Model;

namespace Communication.REST.RestApi.v0_0_9.Generated.Api
{
    /// <summary>
    /// Blocking operations of the update endpoints (/available, /KEMVersion, /reportTerminal).
    /// </summary>
    internal interface IUpdateApiSync : IApiAccessor
    {
        /// <summary>
        /// The query needs the active version, the other version and the terminal IP, all passed as
        /// strings.
        /// </summary>
        UpdateAvailable GetAvailable(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = null);
        ApiResponse<UpdateAvailable> GetAvailableWithHttpInfo(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = null);
        KEMVersions GetKEMVersion(Guid? xRequestID = null);
        ApiResponse<KEMVersions> GetKEMVersionWithHttpInfo(Guid? xRequestID = null);
        /// <summary>
        /// A report sends the ReportTerminalState together with the terminal IP and is answered by
        /// a plain SuccessRsp.
        /// </summary>
        SuccessRsp PostReportTerminal(ReportTerminalState report, string terminalIP, Guid? xRequestID = null);
        ApiResponse<SuccessRsp> PostReportTerminalWithHttpInfo(ReportTerminalState report, string terminalIP, Guid? xRequestID = null);
    }

    /// <summary>
    /// Asynchronous operations of the update endpoints.
    /// </summary>
    internal interface IUpdateApiAsync : IApiAccessor
    {
        /// <summary>
        /// Same parameters as the blocking calls, plus a cancellation token that defaults to none.
        /// </summary>
        Task<UpdateAvailable> GetAvailableAsync(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<ApiResponse<UpdateAvailable>> GetAvailableWithHttpInfoAsync(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<KEMVersions> GetKEMVersionAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<ApiResponse<KEMVersions>> GetKEMVersionWithHttpInfoAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<SuccessRsp> PostReportTerminalAsync(ReportTerminalState report, string terminalIP, Guid? xRequestID = null, CancellationToken cancellationToken = default);
        Task<ApiResponse<SuccessRsp>> PostReportTerminalWithHttpInfoAsync(ReportTerminalState report, string terminalIP, Guid? xRequestID = null, CancellationToken cancellationToken = default);
    }

    internal interface IUpdateApi : IUpdateApiSync, IUpdateApiAsync
    {
    }
}
