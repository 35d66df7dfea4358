using System;

using Communication.Common.Api.Requests.Errors;
using Communication.Common.Caching;

namespace Communication.Common.Client
{
    public class NewErrorLogEventArgs : EventArgs
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="NewErrorLogEventArgs"/> class.
        /// </summary>
        /// <param name="entry">The <see cref="ErrorLogEntry" />.</param>
        public NewErrorLogEventArgs(ErrorLogEntry entry)
        {
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        }

        public ErrorLogEntry Entry { get; }

        /// <summary>
        /// The ID of the connection matching to the BoilerConnection(IPEndPoint, etc)
        /// </summary>
        public string ConnectionId { get; internal set; }

        /// <summary>
        /// The BoilerConnection(IPEndPoint, etc) matching connection
        /// </summary>
        public ConnectionCacheKey CacheKey { get; internal set; }

    }
}
