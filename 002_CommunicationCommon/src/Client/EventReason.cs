/*
 * Event reasons numbered implicitly from VisibilityChanged at 0 to ComponentsChanged at 3.
 */
namespace Communication.Common.Client
{
    public enum EventReason
    {
        VisibilityChanged,
        ComponentsChanging,
        ComponentsChangingAborted,
        ComponentsChanged
    }
}
