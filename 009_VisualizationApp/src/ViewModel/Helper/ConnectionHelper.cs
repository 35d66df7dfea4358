using System.Linq;
using Communication.Common.Caching;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;

namespace Visualization.App.Utils
{
    /// <summary>
    /// Finds the open connection that a value's cache key belongs to.
    /// </summary>
    internal static class ConnectionHelper
    {
        /// <summary>
        /// Null when no open connection has the given key.
        /// </summary>
        public static IBoilerConnection GetBoilerConnectionFromCacheKey(this ConnectionCacheKey cacheKey)
        {
            return SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                .AvailableConnections.Values
                .FirstOrDefault(x => x.ConnectionInfo.CacheKey.Equals(cacheKey));
        }
    }
}
