/*
 * Carries the connected-client count after a session change, and whether a connect or a disconnect
 * caused it, to subscribers of the plugin's client-change event.
 */
using System;

namespace Plugin.OPC.Server
{
    public class ConnectedClientsChangedEventArgs : EventArgs
    {
        public long ConnectedClients { get; }
        public Trigger EventTrigger { get; }


        public ConnectedClientsChangedEventArgs(long connectedClients, Trigger eventTrigger)
        {
            ConnectedClients = connectedClients;
            EventTrigger = eventTrigger;
        }


        public enum Trigger
        {
            Connect,
            Disconnect
        }
    }
}
