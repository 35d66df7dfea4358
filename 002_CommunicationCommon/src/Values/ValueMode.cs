/*
 * Value modes numbered implicitly: None 0, Automatic 1 and Manual 2.
 */
namespace Communication.Common.Values
{
    public enum ValueMode
    {
        None,
        Automatic,
        Manual
    }
}
