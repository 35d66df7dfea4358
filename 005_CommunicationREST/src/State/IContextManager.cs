using Communication.REST.State.States;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.REST.State
{
    /// <summary>
    /// Callback from a <see cref="Context"/> to the manager of its states.
    /// </summary>
    internal interface IContextManager
    {
        /// <summary>
        /// Queues an event for the state machine; returns false if it was not queued.
        /// </summary>
        bool PostEvent(Event ev);

        /// <summary>
        /// Hands the status code of the last response to the current state.
        /// </summary>
        void ReportResponseStatusCode(StatusCode responseStatusCode);
    }
}
