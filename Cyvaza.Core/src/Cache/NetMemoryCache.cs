/*
 * Exposes the process-wide MemoryCache.Default as an ICache with typed keys and change
 * notifications. Only the plain Add stores entries; the expiration and priority overloads and
 * Clear throw NotSupportedException. Each entry sits under its key's ToString() text, holds a
 * KeyValuePair of key and value, and uses a policy with no absolute expiry and a 365-day sliding
 * expiry. Removals reach subscribers through the policy's RemovedCallback. Because the cache is
 * shared, every instance sees entries added under the same key strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Security.AccessControl;


namespace Cyvaza.Core.Cache
{
    public class NetMemoryCache<TKey, TValue>
        : Observable<CacheChange<TKey, TValue>>
        , ICache<TKey, TValue>
    {
        /// <summary>
        /// Each instance reads and writes the same shared cache.
        /// </summary>
        private readonly MemoryCache _memoryCache = MemoryCache.Default;

        public long Count
        {
            get { return _memoryCache.GetCount(); }
        }

        public long CacheMemoryLimitBytes
        {
            get { return _memoryCache.CacheMemoryLimit; }
        }

        public double PhysicalMemoryPercentageLimit
        {
            get { return _memoryCache.PhysicalMemoryLimit; }
        }

        public DefaultCacheCapabilities DefaultCacheCapabilities
        {
            get { return _memoryCache.DefaultCacheCapabilities; }
        }

        public TimeSpan PollingInterval
        {
            get { return _memoryCache.PollingInterval; }
        }

        public bool Add(TKey key, TValue value)
        {
            object keyObject = key;
            if (ReferenceEquals(keyObject, null)) throw new ArgumentNullException("key");
            string keyStr = keyObject.ToString();

            // An existing key is never replaced. Add then returns false and publishes nothing.
            bool added = !_memoryCache.Contains(keyStr);

            if (added)
            {
                var kvp = new KeyValuePair<TKey, TValue>(key, value);

                var ci = new CacheItem(keyStr, kvp);

                // Add stores the entry only while the key is still absent, so of two threads adding
                // one key only the first reports the add.
                do
                {
                    // A fresh policy per attempt gives each entry its own removal callback into
                    // this instance.
                    added = _memoryCache.Add(ci, initPolicy());
                } while (!_memoryCache.Contains(keyStr));

                if (added) PublishNext(new CacheChange<TKey, TValue>(CacheChangeType.Added, key, value));
            }

            return added;
        }

        public bool Add(TKey key, TValue value, DateTimeOffset absoluteExpiration)
        {
            throw new NotSupportedException();
        }

        public bool Add(TKey key, TValue value, CacheItemPriority priority)
        {
            throw new NotSupportedException();
        }

        public bool Add(TKey key, TValue value, DateTimeOffset absoluteExpiration, CacheItemPriority priority)
        {
            throw new NotSupportedException();
        }

        public TValue Remove(TKey key)
        {
            object keyObject = key;
            if (ReferenceEquals(keyObject, null)) throw new ArgumentNullException("key");

            // Remove returns null for an absent key, which yields default(TValue). The Removed
            // change is published by the entry's removal callback.
            object removed = _memoryCache.Remove(keyObject.ToString());

            return removed == null ? default(TValue) : ((KeyValuePair<TKey, TValue>)removed).Value;
        }

        public void Clear()
        {
            throw new NotSupportedException("Clear is not supported on Default MemoryCache.");
        }

        bool ICache.Add(object key, object value)
        {
            return Add((TKey) key, (TValue) value);
        }

        bool ICache.Add(object key, object value, DateTimeOffset absoluteExpiration)
        {
            return Add((TKey)key, (TValue)value, absoluteExpiration);
        }

        /// <summary>
        /// These public object overloads throw NotSupportedException as well.
        /// </summary>
        public bool Add(object key, object value, CacheItemPriority priority)
        {
            throw new NotSupportedException();
        }

        public bool Add(object key, object value, DateTimeOffset absoluteExpiration, CacheItemPriority priority)
        {
            throw new NotSupportedException();
        }

        object ICache.Remove(object key)
        {
            return Remove((TKey)key);
        }

        object ICache.GetValueOrDefault(object key, object defaultValue)
        {
            return GetValueOrDefault((TKey)key, (TValue)defaultValue);
        }

        /// <summary>
        /// Publishes Accessed on every call, a miss included. On a miss the change carries
        /// defaultValue.
        /// </summary>
        public TValue GetValueOrDefault(TKey key, TValue defaultValue = default(TValue))
        {
            object keyObject = key;
            if (ReferenceEquals(keyObject, null)) throw new ArgumentNullException("key");
            string keyStr = keyObject.ToString();

            TValue valueOrDefault = _memoryCache.Contains(keyStr)
                ? ((KeyValuePair<TKey, TValue>) _memoryCache.Get(keyStr)).Value
                : defaultValue;

            PublishNext(new CacheChange<TKey, TValue>(CacheChangeType.Accessed, key, valueOrDefault));

            return valueOrDefault;
        }

        /// <summary>
        /// Returns the number of entries MemoryCache removed. The removal callback reports each one
        /// as Evicted.
        /// </summary>
        public long Trim(int percentageToEvict)
        {
            return _memoryCache.Trim(percentageToEvict);
        }

        protected override void OnDispose(bool isDisposing)
        {
            // MemoryCache.Default is shared by every instance and other users, so it stays open.
        }

        private CacheItemPolicy initPolicy()
        {
            // With no absolute expiry, an entry ends only when it is removed or evicted, or after
            // 365 days without access, when the callback reports it as Expired.
            var p = new CacheItemPolicy()
            {
                AbsoluteExpiration = DateTimeOffset.MaxValue,
                Priority = System.Runtime.Caching.CacheItemPriority.Default,
                SlidingExpiration = TimeSpan.FromDays(365),
            };

            // MemoryCache calls an UpdateCallback only before an expiry, never for Remove; the
            // RemovedCallback is called for every reason.
            p.RemovedCallback += handleRemoved;

            return p;
        }

        /// <summary>
        /// Maps MemoryCache removal reasons to change types. CacheSpecificEviction is ignored, and
        /// any reason not listed throws inside the callback.
        /// </summary>
        private void handleRemoved(CacheEntryRemovedArguments arguments)
        {
            CacheChangeType changeType = CacheChangeType.None;

            switch (arguments.RemovedReason)
            {
                case CacheEntryRemovedReason.Removed:
                    changeType = CacheChangeType.Removed;
                    break;
                case CacheEntryRemovedReason.Expired:
                    changeType = CacheChangeType.Expired;
                    break;
                case CacheEntryRemovedReason.Evicted:
                    changeType = CacheChangeType.Evicted;
                    break;
                case CacheEntryRemovedReason.ChangeMonitorChanged:
                    changeType = CacheChangeType.DependencyChanged;
                    break;
                case CacheEntryRemovedReason.CacheSpecificEviction:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            if (changeType == CacheChangeType.None) return;

            // The entry is already gone from the cache; the arguments carry it.
            var kvp = (KeyValuePair<TKey, TValue>) arguments.CacheItem.Value;

            PublishNext(new CacheChange<TKey, TValue>(changeType, kvp.Key, kvp.Value));
        }
    }
}
