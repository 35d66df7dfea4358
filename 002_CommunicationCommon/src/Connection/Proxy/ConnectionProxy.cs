using System;
using System.Threading.Tasks;

using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;

using log4net;

using Logging;

namespace Communication.Common.Connection.Proxy
{
	/// <inheritdoc cref="IConnectionProxy"/>
	/// <summary>
	/// Forwards all requests to an exchangeable <see cref="IConnectionProxy"/> implementation.<br/>
	/// You must set the <see cref="SetProxyImplementation"/>.
	/// </summary>
	/// <seealso cref="Communication.Common.Connection.Proxy.IConnectionProxy" />
	internal sealed class ConnectionProxy : IConnectionProxy, IDisposable
	{
		/// <summary>
		/// Null until an implementation is set, and again after Dispose.
		/// </summary>
		IConnectionProxy _ProxyImpl;
		readonly object _ProxyImplLock = new object();
		readonly ILog _Logger = Logger.Default();

		/// <summary>Initializes a new instance of the <see cref="ConnectionProxy"/> class.</summary>
		public ConnectionProxy() { }

		/// <summary>Initializes a new instance of the <see cref="ConnectionProxy"/> class.</summary>
		/// <param name="proxyImpl">A IConnectionProxy implementation.</param>
		/// <exception cref="ArgumentNullException"/>
		public ConnectionProxy(IConnectionProxy proxyImpl)
		{
			this._ProxyImpl = proxyImpl ?? throw new ArgumentNullException(nameof(proxyImpl));
		}

		/// <summary>Sets the proxy implementation.</summary>
		/// <param name="proxyImpl">A IConnectionProxy implementation.</param>
		public void SetProxyImplementation(IConnectionProxy proxyImpl)
		{
			lock(this._ProxyImplLock)
				this._ProxyImpl = proxyImpl;
		}


		#region IConnectionProxy

		public string ConnectionId
		{
			get
			{
				// Throws NullReferenceException while no implementation is set, unlike the request
				// methods.
				lock(this._ProxyImplLock)
					return this._ProxyImpl.ConnectionId;
			}
		}
		public ConnectionStatus ConnectionStatus
		{
			get
			{
				lock(this._ProxyImplLock)
					return this._ProxyImpl.ConnectionStatus;
			}
		}

		public Task<GetValuesResponse> GetValuesAsync(GetValuesRequest request)
		{
			IConnectionProxy impl;
			// Takes a snapshot under the lock and calls outside it, so a slow request never blocks
			// swapping the implementation.
			lock(this._ProxyImplLock) impl = this._ProxyImpl;

			if(impl is null)
			{
				this._Logger.Warn("Connection proxy not set!");
				// A missing implementation is reported as a failed response, not an exception.
				return Task.FromResult(new GetValuesResponse(ResponseState.StatusCode.UnknownError));
			}

			return impl.GetValuesAsync(request);
		}

		Task<InternalTaskResponse> IConnectionProxy.ExecuteInternalTaskAsync(InternalTaskRequest request)
		{
			IConnectionProxy impl;
			lock(this._ProxyImplLock) impl = this._ProxyImpl;

			if(impl is null)
			{
				this._Logger.Warn("Connection proxy not set!");
				// Keeps the request's task id so the caller can match the failure response.
				return Task.FromResult(new InternalTaskResponse(request.TaskId, ResponseState.StatusCode.UnknownError));
			}

			return impl.ExecuteInternalTaskAsync(request);
		}

		#endregion
		#region IDisposable

		public void Dispose()
		{
			lock(this._ProxyImplLock)
			{
				// Requests issued after this get the UnknownError response; ConnectionId and
				// ConnectionStatus throw.
				this._ProxyImpl = null;
			}
		}

		#endregion
	}
}
