/*
 * Internal contract for a connection proxy, identified by ConnectionId, that reports its status,
 * fetches values for a GetValuesRequest and runs internal tasks. IApiClient receives an instance
 * through its internal SetProxy method.
 */
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;

using System.Threading.Tasks;

namespace Communication.Common.Connection.Proxy
{
    internal interface IConnectionProxy
    {
        string ConnectionId { get; }

        ConnectionStatus ConnectionStatus { get; }

        Task<GetValuesResponse> GetValuesAsync(GetValuesRequest request);

        internal Task<InternalTaskResponse> ExecuteInternalTaskAsync(InternalTaskRequest request);

    }
}
