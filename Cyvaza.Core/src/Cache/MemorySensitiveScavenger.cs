/*
 * Trims the cache when physical memory or the cache's own memory goes over its limit. DoScavenging
 * is the periodic entry point and returns the polling interval to use next. Each run refreshes
 * both monitors and asks them how much to trim, but only if a gen-2 collection has happened since
 * the last recorded trim. It then trims at least MinPercentToTrim and records the result. A trim
 * marks the items eligible, orders them with PriorityDateComparer, takes the first N eligible ones
 * and removes each under its own lock with reason Scavenged. The _isScavenging flag stops runs
 * from overlapping, and Dispose waits on it.
 */
using System;
using System.Linq;
using System.Threading;

using Cyvaza.Framework.Cache.Service;

using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Instrumentation;

namespace Cyvaza.Core.Cache
{
    public class MemorySensitiveScavenger
        : IScavengerTask
        , IDisposable
    {
        public MemorySensitiveScavenger(
            ICacheOperations cacheOps
            , ICachingInstrumentationProvider instrumentation
            , TimeSpan pollingInterval
            , int cacheLimitMegabytes = 1
            , int physicalMemoryLimitPercentage = 3
            )
        {
            if (ReferenceEquals(cacheOps, null)) throw new ArgumentNullException("cacheOps");
            if (ReferenceEquals(instrumentation, null)) throw new ArgumentNullException("instrumentation");

            _lastTrimStats = new LastTrimStats();

            _cacheOps = cacheOps;
            _instrumentation = instrumentation;

            _cacheMemoryLimitMegabytes = cacheLimitMegabytes;
            _physicalMemoryLimitPercentage = physicalMemoryLimitPercentage;

            double milliseconds = pollingInterval.TotalMilliseconds;
            // The interval is clamped to int.MaxValue milliseconds. For example,
            // TimeSpan.FromDays(30) is 2,592,000,000 ms, above int.MaxValue, so it is stored as
            // int.MaxValue.
            _pollingInterval = milliseconds < int.MaxValue ? (int)milliseconds : int.MaxValue;

            _physicalMemoryMonitor = new PhysicalMemoryMonitor(_physicalMemoryLimitPercentage);
            // The cache monitor is given the cache's current state, read once here.
            _cacheMemoryMonitor = new CacheMemoryMonitor(_cacheOps.CurrentCacheState, _cacheMemoryLimitMegabytes);
        }

        /// <summary>
        /// Always false when no gen-2 collection has happened since the last recorded trim; see
        /// getPercentToTrim.
        /// </summary>
        public bool IsScavengingNeeded { get { return getPercentToTrim() > 0; } }

        public void UpdateMonitors(bool forceCollection = false)
        {
            // Collecting, waiting for finalizers and collecting again also reclaims objects that
            // become unreachable only after their finalizers run, so the monitors read settled
            // memory figures.
            if (forceCollection)
            {
                // don't consider temporary items as garbage
                GC.Collect(2);
                GC.WaitForPendingFinalizers();
                GC.Collect(2);
            }

            _physicalMemoryMonitor.Monitor();
            _cacheMemoryMonitor.Monitor();
        }

        public void Dispose()
        {
            // Disposal runs only once; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Polls every 100 ms until a running DoScavenging clears its flag, so the monitor is
            // not disposed in the middle of a run.
            while (_isScavenging != 0)
            {
                // wait until the scavenger finishes if it is running
                Thread.Sleep(100);
            }
            
            // Only the cache memory monitor is disposed here.
            if (_cacheMemoryMonitor != null) _cacheMemoryMonitor.Dispose();
        }

        public TimeSpan DoScavenging()
        {
            TimeSpan returnValue = TimeSpan.FromMilliseconds(_pollingInterval);

            // The flag is set atomically. If it was already 1, another run is in progress, and
            // this call returns the current interval without doing any work.
            if (Interlocked.Exchange(ref _isScavenging, 1) != 0)
            {
                return returnValue;
            }

            try
            {
                // Checked after the flag is set, so Dispose either stops this run here or waits
                // for it to finish.
                if (_disposed == 1) return returnValue;

                UpdateMonitors();

                if (!IsScavengingNeeded) return returnValue;

                // adjust the polling frequency based on pressure
                returnValue = adjustPollFrequencyAsPressureChanges();

                int percentToTrim = getPercentToTrim();
                // Example: the monitors ask for 3% while MinPercentToTrim is 10, so 10% is
                // trimmed.
                int trimPercentage = Math.Max(MinPercentToTrim, percentToTrim);
                int totalCountBeforeTrim = _cacheOps.Count;

                var sw = System.Diagnostics.Stopwatch.StartNew();
                long totalTrimCount = trim(trimPercentage);
                sw.Stop();
                // Stats are recorded only when something was removed. Otherwise Gen2Count stays as
                // it was, and the next run consults the monitors again.
                if (trimPercentage > 0 && totalTrimCount > 0)
                {
                    _lastTrimStats.Update(sw.Elapsed.Ticks, totalCountBeforeTrim, totalTrimCount);
                }
            }
            finally
            {
                // Clear the scavenging flag.
                Interlocked.Exchange(ref _isScavenging, 0);
            }

            return returnValue;
        }

        /// <summary>
        /// Accepted values run from 0 to 99. The field starts at 0, so by default the monitors'
        /// figure is used unchanged.
        /// </summary>
        public int MinPercentToTrim
        {
            get { return _minPercentToTrim; }
            set
            {
                if (value < 0 || value >= 100) throw new ArgumentOutOfRangeException("value", value, "Value must be between 0 and 99.");
                _minPercentToTrim = value;
            }
        }

        private long trim(long percent)
        {
            // Integer division rounds down: 250 items at 10% gives 25, but 5 items at 10% gives 0.
            long countToTrim = (_cacheOps.Count * percent) / 100;
            var cache = _cacheOps.CurrentCacheState;

            // Every item that can be locked within 100 ms is marked eligible before selection. An
            // item whose lock is not taken in time keeps its current flag.
            resetScavengingFlagInCacheItems(cache);

            var itemsToRemove = sortAndTakeItemsForScavenging(cache, countToTrim);

            long totalCountTrimmed = removeScavengableItems(itemsToRemove);

            return totalCountTrimmed;
        }

        private static System.Collections.Generic.List<CacheItem> sortAndTakeItemsForScavenging(System.Collections.Hashtable unsortedItemsInCache, long itemCount)
        {
            // The hashtable entries are copied into a list ordered by PriorityDateComparer. The
            // first itemCount entries that are still eligible become the candidates.
            var sortedItemsInCache = new System.Collections.SortedList(unsortedItemsInCache
                , new PriorityDateComparer(unsortedItemsInCache));

            var selected = from System.Collections.DictionaryEntry de in sortedItemsInCache
                               where ((CacheItem)de.Value).EligibleForScavenging
                               select (CacheItem)de.Value;

            var itemsToRemove = selected.Take((int)itemCount).ToList();

            return itemsToRemove;
        }

        private static void resetScavengingFlagInCacheItems(System.Collections.IDictionary liveCacheRepresentation)
        {
            const int LockTryInterval = 100;

            var cacheItems = from System.Collections.DictionaryEntry de in liveCacheRepresentation
                             select (CacheItem)de.Value;

            foreach (var item in cacheItems
                .Where(i => Monitor.TryEnter(i, LockTryInterval)))
            {
                try
                {
                    item.MakeEligibleForScavenging();
                }
                finally
                {
                    Monitor.Exit(item);
                }
            }
        }

        private long removeScavengableItems(System.Collections.Generic.IEnumerable<CacheItem> selected)
        {
            // Count runs removeItemFromCache on each candidate and counts only those actually
            // removed. The instrumentation event fires even when the count is 0.
            var scavengedItemCount = selected.Count(this.removeItemFromCache);

            _instrumentation.FireCacheScavenged(scavengedItemCount);
            return scavengedItemCount;
        }

        private bool removeItemFromCache(CacheItem itemToRemove)
        {
            bool itemRemoved = false;
            const int LockTryInterval = 100;

            // An item whose lock is not taken within 100 ms is skipped and not counted.
            if (Monitor.TryEnter(itemToRemove, LockTryInterval))
            {
                try
                {
                    // Eligibility is checked again under the lock, since it may have changed after
                    // selection.
                    if (itemToRemove.EligibleForScavenging)
                    {
                        _cacheOps.RemoveItemFromCache(itemToRemove.Key, CacheItemRemovedReason.Scavenged);
                        itemRemoved = true;
                    }
                }
                catch (Exception e)
                {
                    // A failed removal is reported and counted as not removed, so the other
                    // candidates are still tried.
                    _instrumentation.FireCacheFailed("Attempt to remove item from cache failed", e);
                }
                finally
                {
                    Monitor.Exit(itemToRemove);
                }
            }

            return itemRemoved;
        }

        private TimeSpan adjustPollFrequencyAsPressureChanges()
        {
            // High pressure caps the interval at 5 s. Moderate pressure, above half of either
            // monitor's low mark, caps it at 30 s. Example: the two-minute default, 120000 ms,
            // drops to 5000 ms or to 30000 ms.
            if (_physicalMemoryMonitor.IsAboveHighPressure || _cacheMemoryMonitor.IsAboveHighPressure)
            {
                if (_pollingInterval > 5000)
                    _pollingInterval = 5000;
            }
            else if (_cacheMemoryMonitor.LastPressureSample > _cacheMemoryMonitor.PressureLow / 2
                     || _physicalMemoryMonitor.LastPressureSample > _physicalMemoryMonitor.PressureLow / 2)
            {
                _pollingInterval = Math.Min(_pollingInterval, 30000);
            }

            return TimeSpan.FromMilliseconds(_pollingInterval);
        }

        private int getPercentToTrim()
        {
            const int doNotTrim = 0;

            int gen2Collections = GC.CollectionCount(2);
            // Trimming is weighed only after a gen-2 collection since the last recorded trim, and
            // the larger of the two monitors' percentages wins.
            if (gen2Collections != _lastTrimStats.Gen2Count)
            {
                int percentToTrimPhysMem = _physicalMemoryMonitor.GetPercentToTrim(_lastTrimStats);
                int percentToTrimCachePressure = _cacheMemoryMonitor.GetPercentToTrim(_lastTrimStats);

                return Math.Max(percentToTrimPhysMem, percentToTrimCachePressure);
            }

            return doNotTrim;
        }

        private readonly ICacheOperations _cacheOps;
        private readonly ICachingInstrumentationProvider _instrumentation;
        private readonly LastTrimStats _lastTrimStats;
        private readonly PhysicalMemoryMonitor _physicalMemoryMonitor;
        private readonly CacheMemoryMonitor _cacheMemoryMonitor;

        private readonly int _cacheMemoryLimitMegabytes;
        private readonly int _physicalMemoryLimitPercentage;

        private int _disposed;

        private int _isScavenging;
        private int _pollingInterval;
        private int _minPercentToTrim;
    }
}
