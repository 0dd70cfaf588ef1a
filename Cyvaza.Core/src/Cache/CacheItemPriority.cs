namespace Cyvaza.Core.Cache
{
    /// <summary>
    /// Scavenging priority for a cache item. Default (zero) items may be evicted; NotRemovable
    /// items are never evicted by scavenging.
    /// </summary>
    public enum CacheItemPriority
    {
        /// <summary>
        ///     Item should be scavenged using Hashtable's policy. Item is a candidate to be scavenged if it has no sliding or absolute expiration, or if it has not been
        ///     accessed recently.
        /// </summary>
        Default = 0,

        /// <summary>
        ///     Item should not be scavenged and be removed from cache.
        /// </summary>
        NotRemovable,
    }
}
