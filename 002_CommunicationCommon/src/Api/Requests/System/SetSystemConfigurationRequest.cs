/*
 * Request that writes a complete system configuration to the boiler and can report integer
 * progress through a callback. The constructor requires the configuration and accepts a null
 * listener. Process hands the request to ApiClient, and CreateResponse builds a response that
 * carries only a status code and no configuration.
 */
using System;
using System.Threading;

using Communicator;

using Communication.Common.Data.Configuration;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// Represents a request, that configures the whole sytstem with configuration settings - such as heating mode etc. To get the current configuration, use <see cref="GetSystemConfigurationRequest"/>
    /// </summary>
    public sealed class SetSystemConfigurationRequest : AbstractRequest
    {
        /// <summary>
        /// Gets the new <see cref="ISystemConfiguration"/>
        /// </summary>
        public ISystemConfiguration Configuration { get; }

        /// <summary>
        /// Gets the action that is invoked on each progress update, containing the new progres data. Can be <see langword="null"/>.<br />
        /// This works only when checking for progress...
        /// </summary>
        public Action<int> ProgressUpdateAction { get; }

        /// <summary>
        /// Creates a new <see cref="SetSystemConfigurationRequest"/> which will set the given <see cref="ISystemConfiguration"/>
        /// </summary>
        /// <param name="configuration">The new configuration</param>
        /// <param name="progressListener">The action that is invoked on each progress update, containing the new progres data. Can be <see langword="null"/>.</param>
        /// <param name="cancellationToken">A cancellation token for the request</param>
        /// <exception cref="ArgumentNullException">if <paramref name="configuration" /> is <see langword="null"/></exception>
        public SetSystemConfigurationRequest(ISystemConfiguration configuration, Action<int> progressListener, CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
            // A null configuration throws ArgumentNullException here, before any request exists.
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            // Stored as is, so any code that invokes it must allow for null, e.g.
            // ProgressUpdateAction?.Invoke(value).
            ProgressUpdateAction = progressListener;
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new SetSystemConfigurationResponse(statusCode);
    }
}
