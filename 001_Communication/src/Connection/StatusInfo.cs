/*
 * Holds the current session state of a connection: the user, the permission, the plant and boiler
 * status value descriptors, the connection status and the forcing flag. Setters are internal, so
 * only this assembly updates them.
 */
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using Communication.Common.Values;

namespace Communication.Connection;

public class StatusInfo
{
    /// <summary>
    /// CurrentUser is nullable, while CurrentPermission always holds a value.
    /// </summary>
    public User? CurrentUser { get; internal set; }
    public Permission CurrentPermission { get; internal set; }
    public IValueDescriptor? BoilerPlantStatusValue { get; internal set; }
    public IValueDescriptor? BoilerStatusValue { get; internal set; }
    public ConnectionStatus CurrentConnectionStatus { get; internal set; }
    public bool IsForcingEnabled { get; internal set; }
}
