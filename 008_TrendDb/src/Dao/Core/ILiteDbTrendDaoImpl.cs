namespace Trend.Db.Dao.Core
{
    /// <summary>
    /// Trend dao backed by a LiteDB file that can be closed and opened again.
    /// </summary>
    internal interface ILiteDbTrendDaoImpl : ITrendDao
    {
        /// <summary>
        /// Close and reopen the database file.
        /// </summary>
        void ReopenDatabaseFile();
    }
}
