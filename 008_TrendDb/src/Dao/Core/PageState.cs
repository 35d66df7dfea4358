namespace Trend.Db.Dao.Core
{
    /// <summary>
    /// State of the values page that is written next.
    /// </summary>
    internal enum PageState
    {
        /// <summary>
        /// A new page is inserted.
        /// </summary>
        PageStart,

        /// <summary>
        /// The last inserted page is extended.
        /// </summary>
        PageUpdate
    }
}
