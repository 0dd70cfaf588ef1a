using System;
using System.Runtime.Caching;

namespace Cyvaza.Core.Cache
{
    /// <summary>
    /// Typed cache that also raises change notifications to observers. The "new" members hide the
    /// object-keyed overloads of ICache with the same name.
    /// </summary>
    public interface ICache<TKey, TValue> : IObservable<CacheChange<TKey, TValue>>, ICache, IDisposable
    {
        bool Add(TKey key, TValue value);
        new bool Add(TKey key, TValue value, DateTimeOffset absoluteExpiration);
        bool Add(TKey key, TValue value, CacheItemPriority priority);
        bool Add(TKey key, TValue value, DateTimeOffset absoluteExpiration, CacheItemPriority priority);
        new TValue Remove(TKey key);

        /// <summary>
        /// When the key is absent, defaultValue comes back instead of an exception.
        /// </summary>
        TValue GetValueOrDefault(TKey key, TValue defaultValue = default(TValue));
    }

    public interface ICache
    {
        /// <summary>
        ///     Gets the count.
        /// </summary>
        /// <value>The count.</value>
        long Count { get; }

        /// <summary>
        ///     Gets the default cache capabilities.
        /// </summary>
        /// <value>The default cache capabilities.</value>
        DefaultCacheCapabilities DefaultCacheCapabilities { get; }

        /// <summary>
        ///     Clears this cache instance.
        /// </summary>
        void Clear();

        /// <summary>
        ///     Determines whether the specified value is added.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if specified value is added; otherwise, <c>false</c>.</returns>
        bool Add(object key, object value);

        /// <summary>
        ///     Determines whether the specified value is added.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <param name="absoluteExpiration">The absolute expiration.</param>
        /// <returns><c>true</c> if specified value is added; otherwise, <c>false</c>.</returns>
        bool Add(object key, object value, DateTimeOffset absoluteExpiration);

        /// <summary>
        ///     Determines whether the specified value is added.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <param name="priority">The priority.</param>
        /// <returns><c>true</c> if specified value is added; otherwise, <c>false</c>.</returns>
        bool Add(object key, object value, CacheItemPriority priority);

        /// <summary>
        ///     Determines whether the specified value is added.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <param name="absoluteExpiration">The absolute expiration.</param>
        /// <param name="priority">The priority.</param>
        /// <returns><c>true</c> if specified value is added; otherwise, <c>false</c>.</returns>
        bool Add(object key, object value, DateTimeOffset absoluteExpiration, CacheItemPriority priority);

        /// <summary>
        ///     Removes the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        object Remove(object key);

        /// <summary>
        ///     Gets the value for the given key from the cache or the default value if none found.
        /// </summary>
        /// <param name="key">The key whose value to get.</param>
        /// <param name="defaultValue">The default value if the key is not present.</param>
        /// <returns>
        ///     The value for the given key else the default value.
        /// </returns>
        object GetValueOrDefault(object key, object defaultValue = null);
    }
}
