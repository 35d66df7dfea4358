/*
 * Entering the closed state disconnects the web socket if one exists, then sends a logout request
 * through the REST API only when the status is exactly Connected (not ConnectedUnstable). Finally
 * it marks the status Disconnected with health 1 and drops the REST API implementation.
 */
using System;
using System.Threading.Tasks;
using Communication.Common.Client;
using Communication.REST.RestApi.Shared.Requests;

namespace Communication.REST.State.States
{
    internal sealed class ClosedState : AbstractState
    {
        public ClosedState(Context context) : base(context)
        {
        }

        public override State State => State.Closed;

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync().ConfigureAwait(false);
            Context.WebSocket?.Disconnect("Closing connection to target.");
            
            // Before changing the state to CLOSED, we still have to logout from the client subscription
            if (Context.GetConnectionStatus().Item1 == ConnectionStatus.Connected)
            {
                var restApi = Context.RestApiImpl;
                restApi?.EnterShutdownPhase();
                restApi?.ProcessRequest(new RestClientLogoutRequest());
            }
            
            Context.UpdateConnectionStatus(ConnectionStatus.Disconnected, 1);
            // Cleared only after the logout above, which still needs the implementation.
            Context.RestApiImpl = null;
        }
    }
}
