/*
 * Records the outcome of recent cache trims, grouped by the count of gen-2 garbage collections.
 * Trims made within one gen-2 count add up in a single record. A new gen-2 count starts a fresh
 * record, with a new timestamp and a new base count. TrimPercent is always worked out against the
 * base count saved when that record started.
 */
using System;
using System.Runtime.Caching;

namespace Cyvaza.Core.Cache
{
    internal sealed class LastTrimStats
    {
        public LastTrimStats()
        {
            // −1 can never equal GC.CollectionCount(2), so the first Update always starts a fresh
            // record.
            Gen2Count = -1;
            Timestamp = DateTime.MinValue;
        }

        public int Gen2Count { get; private set; }

        public long DurationTicks { get; private set; }

        public DateTime Timestamp { get; private set; }

        public long TrimmedItemCount { get; private set; }

        public int TrimPercent { get; private set; }

        private long _totalCountBeforeTrim;

        public void Update(long trimDurationTicks, long totalCountBeforeTrim, long trimmedItemCount,
            DateTime? timestamp = default(DateTime?))
        {
            // More trimmed than existed is refused, so within a single call TrimPercent cannot
            // exceed 100.
            if (totalCountBeforeTrim < trimmedItemCount) throw new ArgumentOutOfRangeException("trimmedItemCount", trimmedItemCount, "Cannot have more trimmed than items exist.");

            DurationTicks = trimDurationTicks;

            int gen2 = GC.CollectionCount(2);
            // A different gen-2 count starts a new record. The same count adds to the current one,
            // keeping the base count from its first trim.
            if (gen2 != Gen2Count)
            {
                Timestamp = timestamp ?? DateTime.UtcNow;
                _totalCountBeforeTrim = totalCountBeforeTrim;
                TrimmedItemCount = trimmedItemCount;
            }
            else
            {
                TrimmedItemCount += trimmedItemCount;
            }

            Gen2Count = gen2;

            // Example: with 1000 items before the first trim, trims of 50 and then 30 within one
            // gen-2 count give 80 trimmed and a TrimPercent of 8.
            TrimPercent = (int)((TrimmedItemCount * 100L) / _totalCountBeforeTrim);
        }
    }
}
