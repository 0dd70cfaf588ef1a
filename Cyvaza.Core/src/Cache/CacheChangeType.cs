namespace Cyvaza.Core.Cache
{
    /// <summary>
    /// Kind of change carried by a cache notification. None is the zero value and means nothing
    /// changed.
    /// </summary>
    public enum CacheChangeType
    {
        /// <summary>
        ///     Cache has not changed (null notification).
        /// </summary>
        None = 0,

        /// <summary>
        ///     Item has been accessed.
        /// </summary>
        Accessed,

        /// <summary>
        ///     Item has been added to cache.
        /// </summary>
        Added,

        /// <summary>
        ///     Item has been modified in cache.
        /// </summary>
        Modified,

        /// <summary>
        ///     Item has expired in cache.
        /// </summary>
        Expired,

        /// <summary>
        ///     Item has been evicted form cache as a result of a scavenging operation, or checking low-memory.
        /// </summary>
        Evicted,

        /// <summary>
        ///     The item has been removed from cache explicitly.
        /// </summary>
        Removed,

        /// <summary>
        ///     A dependency has changed in the cache.
        /// </summary>
        DependencyChanged,
    };
}
