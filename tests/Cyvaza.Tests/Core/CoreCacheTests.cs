using System;
using System.Collections.Generic;
using Cyvaza.Core.Cache;
using Xunit;

namespace Cyvaza.Tests.Core
{
    public class CoreCacheTests
    {
        private sealed class Recorder : IObserver<CacheChange<string, int>>
        {
            public readonly List<string> Changes = new List<string>();
            public void OnNext(CacheChange<string, int> value) { Changes.Add(value.ChangeType + " " + value.Key + "=" + value.Value); }
            public void OnError(Exception error) { Changes.Add("error"); }
            public void OnCompleted() { Changes.Add("completed"); }
        }

        [Fact]
        public void NetMemoryCache_AddGetRemove_PublishesChanges()
        {
            var key = Guid.NewGuid().ToString();
            var recorder = new Recorder();
            var cache = new NetMemoryCache<string, int>();
            cache.Subscribe(recorder);

            Assert.True(cache.Add(key, 7));
            Assert.False(cache.Add(key, 8));
            Assert.Equal(7, cache.GetValueOrDefault(key));
            Assert.Equal(7, cache.Remove(key));
            Assert.Equal(-1, cache.GetValueOrDefault(key, -1));
            cache.Dispose();

            Assert.Equal(new[] { "Added " + key + "=7", "Accessed " + key + "=7", "Removed " + key + "=7", "Accessed " + key + "=-1", "completed" }, recorder.Changes);
        }

        [Fact]
        public void NetMemoryCache_Dispose_LeavesSharedDefaultCacheWorking()
        {
            var key = Guid.NewGuid().ToString();
            using (var cache = new NetMemoryCache<string, int>())
            {
                Assert.True(cache.Add(key, 1));
                new NetMemoryCache<string, int>().Dispose();

                Assert.Equal(1, cache.GetValueOrDefault(key, -1));
                Assert.Equal(1, cache.Remove(key));
            }
        }
    }
}
