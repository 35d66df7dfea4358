/*
 * Common base for every response. Each instance records the local time it was built and a library
 * ResponseState, exposed both as the general Communicator state and as the typed StateCast with
 * its StatusCode. The parameterless constructor always means success. The constructor that takes a
 * code accepts any status and writes a debug log line only for Cancelled. WasSuccessful compares
 * the integer code of the base state with the integer of Success. It agrees with StatusCode
 * because ResponseState passes the same enum value, cast to int, to its base.
 */
using System;

using Communicator.Response;

using Logging;

namespace Communication.Common.Api.Requests
{
    /// <summary>
    /// Basis for all responses that may come from the API server
    /// </summary>
    public abstract class AbstractResponse : IResponse
    {
        /// <summary>
        /// Gets the timestamp that was attached when this response was received
        /// </summary>
        public DateTime TimeStamp { get; }

        /// <summary>
        /// Gets the state of the response.
        /// <para/>
        /// In basic terms, gets whether something went wrong or not when processing the request and response.
        /// </summary>
        public Communicator.Response.ResponseState State => StateCast;

        /// <summary>
        /// Gets the <see cref="Communicator.Response.ResponseState"/> of the response cast into a <see cref="ResponseState"/>, which has a specific status code.
        /// </summary>
        public ResponseState StateCast { get; }

        /// <summary>
        /// Gets the status code of the response
        /// </summary>
        public ResponseState.StatusCode StatusCode => StateCast.ResponseCode;

        /// <summary>
        /// Gets whether the request corresponding to this response was successful
        /// </summary>
        public bool WasSuccessful => State.Code == (int)ResponseState.StatusCode.Success;

        /// <summary>
        /// Creates a new successful <see cref="AbstractResponse"/>
        /// </summary>
        protected AbstractResponse()
        {
            // DateTime.Now is the local clock at construction, not a time reported by the boiler.
            TimeStamp = DateTime.Now;
            StateCast = new ResponseState(ResponseState.StatusCode.Success);
        }

        /// <summary>
        /// Creates a new <see cref="AbstractResponse"/> with the given response state
        /// </summary>
        /// <param name="code"></param>
        protected AbstractResponse(ResponseState.StatusCode code)
        {
            if (code == ResponseState.StatusCode.Cancelled)
            {
                // Only Cancelled is logged; every other failure code passes without a log line.
                // The message names the concrete subclass through GetType, e.g. "[LogoutResponse]
                // No response available...".
                Logger.Default()
                    .Debug($"[{GetType().Name}] No response available. Request has been cancelled.");
            }

            TimeStamp = DateTime.Now;
            StateCast = new ResponseState(code);
        }
    }
}
