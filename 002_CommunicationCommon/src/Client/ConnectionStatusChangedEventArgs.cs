using System;

namespace Communication.Common.Client
{
    /// <inheritdoc />
    /// <summary>
    /// Event-arguments holding the new connection status, the health of the connection and the connection id.
    /// </summary>
    public class ConnectionStatusChangedEventArgs : EventArgs
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionStatusChangedEventArgs"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="health">The health.</param>
        public ConnectionStatusChangedEventArgs(ConnectionStatus status, double health)
        {
            Status = status;
            Health = health;
        }

        /// <inheritdoc />
        public ConnectionStatusChangedEventArgs(ConnectionStatus status, double health, string connectionId)
        {
            Status = status;
            Health = health;
            ConnectionId = connectionId;
        }

        /// <summary>
        /// Gets the status.
        /// </summary>
        public ConnectionStatus Status { get; }

        /// <summary>
        /// Gets the health.
        /// </summary>
        public double Health { get; }

        /// <summary>
        /// Gets the connection id, matching a specific connection (<see cref="BoilerIPEndPointTcpConnection"/>, <see cref="BoilerSerialPortConnection"/>).
        /// </summary>
        public string ConnectionId { get; internal set; }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{{{nameof(ConnectionStatusChangedEventArgs)}: Status={Status}, Health={Health}, Id={ConnectionId}}}";
        }

    }
}
