using System;
using System.Threading.Tasks;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Client;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.Service;
using log4net;

namespace Communication.REST.State.States
{
    /// <summary>
    /// Base for the connection states. Each state is entered and left through
    /// OnEnterAsync/OnExitAsync, and it receives response codes and model API events only while it
    /// is the current state.
    /// </summary>
    internal abstract class AbstractState
    {
        protected readonly Context Context;
        public abstract State State { get; }
        protected readonly ILog Logger = Logging.Logger.Default();
        
        protected AbstractState(Context context)
        {
            // Every state reads and writes shared data through the context, so a null context is
            // rejected here and not on first use.
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Overrides should await this base call first, so the entry log line comes before any work
        /// the state does.
        /// </summary>
        public virtual Task OnEnterAsync()
        {
            Logger.Debug($"[{GetType().Name}.OnEnterAsync]");
            return Task.CompletedTask;
        }

        public virtual Task OnExitAsync()
        {
            Logger.Debug($"[{GetType().Name}.OnExitAsync]");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Notifies the current state, that the last response (may be a result of the keep-alive request) had the
        /// specified status code.
        /// </summary>
        /// <param name="responseStatusCode">Status code of the response (never null)</param>
        public virtual void OnResponseStatus(ResponseState.StatusCode responseStatusCode)
        {
            // no op
        }

        /// <summary>
        /// Checks wether the specified event can be handled by the current state, and if so, processes it.
        /// The main class has already processed common events.
        /// </summary>
        /// <param name="modelApiEvent">Model API event (never null)</param>
        /// <returns>True if the event was processed and should not be processed by parent states</returns>
        public virtual bool OnModelApiEvent(ModelApiEvent modelApiEvent)
        {
            // The default leaves the event unhandled, so parent states still get it.
            return false;
        }
    }
}
