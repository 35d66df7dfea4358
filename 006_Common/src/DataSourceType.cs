/*
 * Names the two origins of displayed data, with the implicit values 0 and 1.
 */
namespace Common
{
    /// <summary>
    /// Indicates from what source the displayed data originated from
    /// </summary>
    public enum DataSourceType
    {
        ConnectedBoiler,
        Imported,
    }
}
