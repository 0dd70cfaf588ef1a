/*
 * Wraps an Enterprise Library cache, built on a NullBackingStore, behind ICache with typed keys
 * and change notifications. Each key is stored under its ToString() text. Each value is stored as
 * a KeyValuePair of the original key and value, so notifications can report the typed key. The
 * constructor wires a MemorySensitiveScavenger into a CacheOpsScheduler, enables the scheduler at
 * once and keeps it until OnDispose. Adds publish Added or Modified and reads publish Accessed.
 * Items the underlying cache reports as removed, expired or scavenged reach subscribers through
 * RefreshAction, which calls handleRemoved.
 */
using System;
using System.Runtime.Caching;

using MemoryCache = Microsoft.Practices.EnterpriseLibrary.Caching.Cache;

using Cyvaza.Framework;

using MSExpirations = Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;

using System.Collections.Generic;

using Cyvaza.Core.Cache.Instrumentation;

using MSInstr = Microsoft.Practices.EnterpriseLibrary.Caching.Instrumentation;
using Microsoft.Practices.EnterpriseLibrary.Common.Instrumentation;
using Microsoft.Practices.EnterpriseLibrary.Caching.BackingStoreImplementations;

namespace Cyvaza.Core.Cache
{
    using MSEL = Microsoft.Practices.EnterpriseLibrary.Caching;
    
    public class EntLibCache<TKey, TValue>
        : Observable<CacheChange<TKey, TValue>>
        , ICache<TKey, TValue>
    {
        /// <summary>
        /// An empty array means no expiration, so items added with it carry no time limit.
        /// </summary>
        private readonly MSEL.ICacheItemExpiration[] _defaultExpirations = new MSEL.ICacheItemExpiration[] { };

        /// <summary>
        /// Maps to the Enterprise Library priority Normal in addInternal.
        /// </summary>
        private const CacheItemPriority DefaultPriority = CacheItemPriority.Default;

        /// <summary>
        /// Items live here as KeyValuePair&lt;TKey, TValue&gt; under the key's string form; Remove,
        /// GetValueOrDefault and handleRemoved all cast back to that type.
        /// </summary>
        private readonly MemoryCache _cache;
        private readonly DefaultCacheCapabilities _defaultCacheCapabilities ;

        private readonly CacheOpsScheduler _scheduler;

        /// <summary>
        /// One action, bound to this instance, is attached to every item, so all removal reports
        /// flow into handleRemoved.
        /// </summary>
        private readonly MSEL.ICacheItemRefreshAction _refreshAction;

        /// <summary>
        /// cacheLimitMegabytes and physicalMemoryLimitPercentage go to the scavenger. A null
        /// pollingInterval becomes two minutes, and the scavenger and the scheduler both use it.
        /// </summary>
        public EntLibCache(
              int cacheLimitMegabytes           = 1
            , int physicalMemoryLimitPercentage = 3
            , TimeSpan? pollingInterval         = default(TimeSpan?)
            )
        {
            var backingStore = new NullBackingStore();
            // A fresh GUID gives each instance its own instrumentation instance name.
            var instrumentationProvider = 
                new MSInstr.CachingInstrumentationProvider(Guid.NewGuid().ToString(), false, false
                , new NoPrefixNameFormatter());

            _cache = new MemoryCache(backingStore, instrumentationProvider);

            TimeSpan interval = pollingInterval ?? TimeSpan.FromMinutes(2);
            var scavenger = new MemorySensitiveScavenger(_cache, instrumentationProvider, interval
                , cacheLimitMegabytes, physicalMemoryLimitPercentage);

            // The scheduler runs the scavenger against this cache. Enable starts it right away, so
            // scavenging can begin before the constructor returns.
            _scheduler = new CacheOpsScheduler(_cache, interval, scavenger, instrumentationProvider);
            _scheduler.Enable();

            this._refreshAction = new RefreshAction(this);

            // These capabilities are a fixed set and are not read from the underlying cache.
            _defaultCacheCapabilities = 
                  System.Runtime.Caching.DefaultCacheCapabilities.InMemoryProvider
                | System.Runtime.Caching.DefaultCacheCapabilities.AbsoluteExpirations
                | System.Runtime.Caching.DefaultCacheCapabilities.SlidingExpirations
                | System.Runtime.Caching.DefaultCacheCapabilities.CacheEntryUpdateCallback
                | System.Runtime.Caching.DefaultCacheCapabilities.CacheEntryRemovedCallback
                ;
        }

        protected override void OnDispose(bool isDisposing)
        {
            base.OnDispose(isDisposing);

            // The scheduler is disposed only on the managed path. On the finalizer path, with
            // isDisposing false, it is left alone.
            if (isDisposing && _scheduler != null) _scheduler.Dispose();
        }

        public long Count
        {
            get { return _cache.Count; }
        }

        public DefaultCacheCapabilities DefaultCacheCapabilities
        {
            get { return _defaultCacheCapabilities; }
        }

        /// <summary>
        /// Adds with no expiration and the default priority.
        /// </summary>
        public bool Add(TKey key, TValue value)
        {
            return addInternal(key, value, DefaultPriority, _defaultExpirations);
        }

        public bool Add(TKey key, TValue value, DateTimeOffset absoluteExpiration)
        {
            return Add(key, value, absoluteExpiration, DefaultPriority);
        }

        /// <summary>
        /// Passes DateTimeOffset.MaxValue, which the next overload reads as "no expiration", so
        /// only the priority applies.
        /// </summary>
        public bool Add(TKey key, TValue value, CacheItemPriority priority)
        {
            return Add(key, value, DateTimeOffset.MaxValue, priority);
        }

        /// <summary>
        /// DateTimeOffset.MaxValue means no expiration. Any other time becomes a span measured from
        /// now. For example, now plus 10 minutes becomes AbsoluteTime(10 minutes), fixed at the
        /// moment of the call.
        /// </summary>
        public bool Add(TKey key, TValue value, DateTimeOffset absoluteExpiration, CacheItemPriority priority)
        {
            MSEL.ICacheItemExpiration expiration = null;

            if (absoluteExpiration != DateTimeOffset.MaxValue)
            {
                expiration = new MSExpirations.AbsoluteTime(absoluteExpiration - DateTimeOffset.Now);
            }

            return addInternal(key, value, priority, expiration == null ? _defaultExpirations : new[]{ expiration });
        }


        public TValue Remove(TKey key)
        {
            object kObj = key;
            // A null key throws. An absent key returns default(TValue) without calling Remove, so
            // nothing is removed or reported.
            if (ReferenceEquals(kObj, null)) throw new ArgumentNullException("key");

            var keyStr = kObj.ToString();

            if (!_cache.Contains(keyStr)) return default(TValue);

            // Values are stored wrapped with their original key, so notifications can report the
            // typed key rather than its string. GetData gives null for an item that expired or was
            // scavenged since the Contains check, which yields default(TValue).
            var data = _cache.GetData(keyStr);

            _cache.Remove(keyStr);

            return data == null ? default(TValue) : ((KeyValuePair<TKey, TValue>)data).Value;
        }

        /// <summary>
        /// An Accessed change is published on every call, a miss included; on a miss it carries
        /// defaultValue.
        /// </summary>
        public TValue GetValueOrDefault(TKey key, TValue defaultValue = default(TValue))
        {
            object kObj = key;
            if (ReferenceEquals(kObj, null)) throw new ArgumentNullException("key");

            var keyStr = kObj.ToString();

            // GetData gives null for an item that expired or was scavenged since the Contains
            // check, which yields the default value.
            var data = _cache.Contains(keyStr) ? _cache.GetData(keyStr) : null;
            TValue valueOrDefault = data != null
                ? ((KeyValuePair<TKey, TValue>) data).Value
                : defaultValue;

            PublishNext(new CacheChange<TKey, TValue>(CacheChangeType.Accessed, key, valueOrDefault));

            return valueOrDefault;
        }

        public void Clear()
        {
            // Flush empties the whole cache.
            _cache.Flush();
        }

        /// <summary>
        /// Common path for every Add overload. The priority is checked before anything is stored:
        /// only Default and NotRemovable are accepted, and any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private bool addInternal(TKey key, TValue value, CacheItemPriority priority
            , MSEL.ICacheItemExpiration[] expirations)
        {
            object kObj = key;
            if (ReferenceEquals(kObj, null)) throw new ArgumentNullException("key");

            MSEL.CacheItemPriority cp;

            switch (priority)
            {
                case CacheItemPriority.Default:
                    cp = MSEL.CacheItemPriority.Normal;
                    break;

                case CacheItemPriority.NotRemovable:
                    cp = MSEL.CacheItemPriority.NotRemovable;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("priority");
            }

            var keyStr = kObj.ToString();

            // Checked before the add so the published change can tell a new key (Added) from a
            // replaced one (Modified). The return value is true only for a new key.
            bool added = !_cache.Contains(keyStr);
            
            // The typed key travels inside the stored value, and the shared refresh action is
            // attached to every item.
            _cache.Add(keyStr, new KeyValuePair<TKey, TValue>(key, value), cp, _refreshAction, expirations);

            var changeType = added ? CacheChangeType.Added : CacheChangeType.Modified;
            PublishNext(new CacheChange<TKey, TValue>(changeType, key, value));

            return added;
        }

        /// <summary>
        /// Runs for each removal the cache reports through RefreshAction. The reasons Removed,
        /// Expired and Scavenged map to Removed, Expired and Evicted. Any other reason leaves None
        /// and publishes nothing.
        /// </summary>
        private void handleRemoved(object expiredValue, MSEL.CacheItemRemovedReason removalReason)
        {
            var changeType = CacheChangeType.None;

            switch (removalReason)
            {
                case MSEL.CacheItemRemovedReason.Removed:
                    changeType = CacheChangeType.Removed;
                    break;

                case MSEL.CacheItemRemovedReason.Expired:
                    changeType = CacheChangeType.Expired;
                    break;

                case MSEL.CacheItemRemovedReason.Scavenged:
                    changeType = CacheChangeType.Evicted;
                    break;
            }

            if (changeType == CacheChangeType.None) return;

            // expiredValue is the KeyValuePair that addInternal stored, so the change carries the
            // typed key and value rather than removedKey's string.
            var kvp = (KeyValuePair<TKey, TValue>) expiredValue;

            var change = new CacheChange<TKey, TValue>(changeType, kvp.Key, kvp.Value);

            PublishNext(change);
        }

        /// <summary>
        /// Adapter that receives the Enterprise Library refresh callback and forwards it to the
        /// owning cache's handleRemoved.
        /// </summary>
        private class RefreshAction : MSEL.ICacheItemRefreshAction
        {
            private readonly EntLibCache<TKey, TValue> _cache;

            public RefreshAction(EntLibCache<TKey, TValue> entLibCache)
            {
                this._cache = entLibCache;
            }

            public void Refresh(string removedKey, object expiredValue, MSEL.CacheItemRemovedReason removalReason)
            {
                _cache.handleRemoved(expiredValue, removalReason);
            }
        }

        /// <summary>
        /// The untyped ICache members cast and forward to the typed ones, so a key or value of the
        /// wrong type fails the cast before the cache is touched.
        /// </summary>
        bool ICache.Add(object key, object value)
        {
            return Add((TKey) key, (TValue) value);
        }

        bool ICache.Add(object key, object value, DateTimeOffset absoluteExpiration)
        {
            return Add((TKey) key, (TValue) value, absoluteExpiration);
        }

        bool ICache.Add(object key, object value, CacheItemPriority priority)
        {
            return Add((TKey) key, (TValue) value, priority);
        }

        bool ICache.Add(object key, object value, DateTimeOffset absoluteExpiration, CacheItemPriority priority)
        {
            return Add((TKey)key, (TValue)value, absoluteExpiration, priority);
        }

        object ICache.Remove(object key)
        {
            return Remove((TKey)key);
        }

        object ICache.GetValueOrDefault(object key, object defaultValue)
        {
            return GetValueOrDefault((TKey)key, (TValue)defaultValue);
        }
    }
}
