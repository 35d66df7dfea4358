/*
 * Tests the file-backed CacheManager and the subscription bookkeeping of
 * AbstractValueDataServiceBase. Each cache test writes into a fresh temporary directory and
 * removes it in finally. One test shows that a second manager over the same directory reads what
 * the first one wrote. Another shows that a file written directly with BinaryFileHandler and
 * holding a Hashtable is not read. The value service tests use a small subclass that exposes the
 * value cache and records OnEnable and OnDisable, and an observer that collects every value it
 * receives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Caching;
using Communication.Common.Caching;
using Communication.Common.Caching.FileHandling;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Service;
using Xunit;

namespace Visualization.Tests.CommunicationCommon
{
    public class CachingTests
    {
        [Fact]
        public void AFileCacheIsReadBackByTheNextCacheManager()
        {
            var dir = Path.Combine(Path.GetTempPath(), "cache-test-" + Guid.NewGuid().ToString("N"));
            var policy = new CacheItemPolicy { SlidingExpiration = TimeSpan.FromSeconds(45) };
            try
            {
                // The first manager is disposed before the second is created, so the read below
                // cannot come from the first one's memory.
                using (var first = new CacheManager("first", policy, dir))
                {
                    Assert.True(first.Set("entries", new List<string> { "a", "b" }));
                }

                // A new manager that has seen no Set still finds the entry written by the first
                // one in the directory.
                using var second = new CacheManager("second", policy, dir);
                Assert.True(second.Exists("entries"));
                Assert.True(second.Get("entries", out List<string> read));
                Assert.Equal(new[] { "a", "b" }, read);

                // After Remove with true, the entry is no longer found, not even through the
                // directory.
                Assert.True(second.Remove("entries", true));
                Assert.False(second.Exists("entries"));
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AFileCacheHoldingATypeNoCacheWritesIsNotRead()
        {
            var dir = Path.Combine(Path.GetTempPath(), "cache-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The file name carries CACHE_FILE_EXTENSION, so the manager looks at it for key
                // entries. Because a Hashtable is a type the cache does not write, Get reports
                // false and leaves read null.
                Assert.True(new BinaryFileHandler().TrySerialize(dir, "entries" + CacheManager.CACHE_FILE_EXTENSION, new Hashtable { ["a"] = "b" }));

                using var cache = new CacheManager("foreign", new CacheItemPolicy(), dir);
                Assert.False(cache.Get("entries", out object read));
                Assert.Null(read);
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ValueServiceRunsWhileIdsAreSubscribedAndSendsCachedValues()
        {
            var service = new Service();
            var observer = new Observer();
            // Seeds the cache before subscribing, so the add below can send the cached value at
            // once.
            service.Cache("a", new IntValue("a", DateTime.Now, 7, false));

            // The first non-empty subscription enables the service. Only a has a cached value, so
            // the observer receives exactly one value.
            service.UpdateSubscriptionAdd(observer, new[] { "a", "b" });
            Assert.True(service.Enabled);
            Assert.Equal(new[] { "a", "b" }, service.CurrentSubscribedValueIds);
            Assert.Equal("a", Assert.Single(observer.Received).Id);

            // Removing ids one at a time keeps the service on until no id is left.
            service.UpdateSubscriptionRemove(observer, new[] { "a" });
            Assert.Equal(new[] { "b" }, service.CurrentSubscribedValueIds);
            service.UpdateSubscriptionRemove(observer, new[] { "b" });
            Assert.False(service.Enabled);

            // After a Disconnected status is broadcast, subscribing to a again adds nothing, and
            // Received still holds only the value from the first add.
            service.NotifyObservers(new ConnectionStatusChangedEventArgs(ConnectionStatus.Disconnected, 0));
            service.UpdateSubscriptionAdd(observer, new[] { "a" });
            Assert.Single(observer.Received);
        }

        [Fact]
        public void ValueServiceStaysOffWhileNoIdIsSubscribed()
        {
            var service = new Service();

            // An empty id list leaves the service disabled.
            service.UpdateSubscriptionAdd(new Observer(), Array.Empty<string>());
            Assert.False(service.Enabled);
        }

        private class Observer : IValueObserver
        {
            public List<IValue> Received { get; } = new List<IValue>();
            public void OnValuesReceived(object sender, ValueChangedEventArgs args) => Received.AddRange(args.ValueUpdates);
            public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args) { }
        }

        private class Service : AbstractValueDataServiceBase
        {
            public bool Enabled;
            public override TimeSpan RequestInterval { get; set; }
            public override string ConnectionId => "c";
            /// <summary>
            /// Takes ValueCacheLock, the lock the base type exposes, before writing ValueCache.
            /// </summary>
            public void Cache(string id, IValue value) { lock (ValueCacheLock) ValueCache[id] = value; }
            protected override void OnEnable() => Enabled = true;
            protected override void OnDisable() => Enabled = false;
            protected override void OnSubscriptionsChanged(IReadOnlyList<string> oldIds, IReadOnlyList<string> currentIds) { }
        }
    }
}
