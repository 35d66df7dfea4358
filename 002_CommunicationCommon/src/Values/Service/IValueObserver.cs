/*
 * Callbacks an observer implements to receive value updates and connection status changes, each
 * with a sender and event arguments.
 */
using Communication.Common.Client;

namespace Communication.Common.Values.Service
{
    public interface IValueObserver
    {
        void OnValuesReceived(object sender, ValueChangedEventArgs args);

        void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args);
    }
}
