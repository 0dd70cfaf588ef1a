using System;

namespace Cyvaza.Core.Cache
{
    /// <summary>
    /// Work item that evicts stale cache entries.
    /// </summary>
    public interface IScavengerTask : IDisposable
    {
        /// <summary>
        ///     Indicates whether scavenging is needed.
        /// </summary>
        /// <value><c>true</c> if this instance is scavenging needed; otherwise, <c>false</c>.</value>
        bool IsScavengingNeeded { get; }

        /// <summary>
        ///     Does the scavenging.
        /// </summary>
        /// <returns>The time span to the next scheduled scavenging or infinite if not scheduled.</returns>
        TimeSpan DoScavenging();
    }
}
