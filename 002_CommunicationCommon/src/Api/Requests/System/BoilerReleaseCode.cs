/*
 * Three release states numbered implicitly 0, 1 and 2 in declaration order, so reordering changes
 * their values.
 */
namespace Communication.Common.Api.Requests.System
{
    public enum BoilerReleaseCode
    {
        Inactive,
        ActiveReleased,
        ActiveNotReleased
    }
}
