namespace Communication.REST.Pairing
{
    /// <summary>
    /// Password of the encrypted pairing database (nxg.db). The maker's key is not part of the
    /// project; like the other database passwords it stands as a placeholder.
    /// </summary>
    internal static class CacheDbKeyUtil
    {
        private const string CACHE_DB_KEY = "CACHE_DB_KEY_PLACEHOLDER";

        public static string GetCacheKey() => CACHE_DB_KEY;
    }
}
