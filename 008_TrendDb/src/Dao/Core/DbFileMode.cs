using JetBrains.Annotations;

namespace Trend.Db.Dao.Core
{
    /// <summary>
    /// Mode how to open or create the database file.
    /// </summary>
    [PublicAPI]
    public enum DbFileMode
    {
        /// <summary>
        /// Open an existing file; fails if it is missing.
        /// </summary>
        Open,

        /// <summary>
        /// Create the file; an existing file is deleted first.
        /// </summary>
        Create,

        /// <summary>
        /// Create the file; fails if it exists.
        /// </summary>
        CreateNew,

        /// <summary>
        /// Open the file or create it if it is missing.
        /// </summary>
        Read,

        /// <summary>
        /// Open the file or create it if it is missing.
        /// </summary>
        AutoFlush
    }
}
