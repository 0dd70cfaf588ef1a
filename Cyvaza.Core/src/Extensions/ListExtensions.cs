/*
 * Extension methods that use a LinkedList<T> as a stack at its tail, add, insert and remove runs
 * of items in lists, and sort IList instances in place. QuickSort and Sort hand the whole list to
 * hybridSort. hybridSort uses insertion sort for short ranges and otherwise partitions around a
 * pivot and recurses on both sides, in parallel for lists over 2048 items. Pivots come from one
 * shared MersenneTwister, seeded once from cryptographic random bytes and locked around every use,
 * because parallel branches draw from it at the same time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Cyvaza.Core.Math;

namespace Cyvaza.Core.Extensions
{
    public static class ListExtensions
    {
        /// <summary>
        /// Ranges where end minus start is below this value, so at most ten elements, are sorted by
        /// insertion sort instead of being partitioned.
        /// </summary>
        public const int QuicksortPartitionCutoff = 10;

        #region Non-Sorting Extensions

        /// <summary>
        /// Push, Pop and Peek all work on the tail of the list, so the last item pushed is the
        /// first popped.
        /// </summary>
        public static void Push<T>(this LinkedList<T> list, T item)
        {
            if (list == null) throw new ArgumentNullException("list");

            list.AddLast(item);
        }

        public static T Pop<T>(this LinkedList<T> list)
        {
            if (list == null) throw new ArgumentNullException("list");
            if (list.Count == 0) throw new InvalidOperationException("List is empty; cannot pop an element.");

            T value = list.Last.Value;
            list.RemoveLast();
            return value;
        }

        public static T Peek<T>(this LinkedList<T> list)
        {
            if (list == null) throw new ArgumentNullException("list");
            if (list.Count == 0) throw new InvalidOperationException("List is empty; cannot peek on an element.");

            return list.Last.Value;
        }

        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            if (list == null) throw new ArgumentNullException("list");
            if (items == null) throw new ArgumentNullException("items");

            foreach (var item in items)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Removes count items starting at index at; for example at 2 and count 3 removes the items
        /// first at indexes 2, 3 and 4.
        /// </summary>
        public static void RemoveItemsAt(this IList target, int count, int at)
        {
            if (target == null) throw new ArgumentNullException("target");

            // Check some basic boundaries.
            if (count <= 0 || at >= target.Count)
                throw new ArgumentOutOfRangeException("count", count, "Parameter must be greater than zero and less than target count.");

            if (at < 0 || at >= target.Count)
                throw new ArgumentOutOfRangeException("at", at, "Parameter must be greater than zero and less than target count.");

            int endIndex = at + count;

            // Check complex boundaries.
            if (endIndex > target.Count)
                throw new ArgumentOutOfRangeException("at", "Items to remove overruns remaining target items at given offset.");

            for (int i = at; i < endIndex; i++)
            {
                // Always removes at the same index, because each removal shifts the following
                // items down one place.
                target.RemoveAt(at);
            }
        }

        public static void InsertItemsAt(this IList target, IList items, int at)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (items == null) throw new ArgumentNullException("items");

            // Check some basic boundaries.
            if (at < 0 || at > target.Count)
                throw new ArgumentOutOfRangeException("at", at, "Parameter must be greater than zero and less than target count.");

            int index = at;
            foreach (var item in items)
            {
                target.Insert(index, item);
                // Advancing the index keeps the inserted items in their source order.
                index++;
            }
        }

        #endregion

        #region Sorting Extensions

        /// <summary>
        /// Passing true to Obsolete makes any call to the methods below a compile error, not a
        /// warning.
        /// </summary>
        private const bool ObsoleteIsError = true;

        [Obsolete("Wtf", ObsoleteIsError)]
        public static void BubbleSort(this IList list, IComparer comparer = null)
        {
            if (list == null) throw new ArgumentNullException("list");

            comparer = comparer ?? Comparer.Default;
            // Each outer pass compares adjacent pairs from the start up to index i, and i shrinks
            // by one per pass.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                for (int j = 1; j <= i; j++)
                {
                    object o1 = list[j - 1];
                    object o2 = list[j];
                    if (comparer.Compare(o1, o2) > 0)
                    {
                        list.Remove(o1);
                        list.Insert(j, o1);
                    }
                }
            }
        }

        [Obsolete("Don't use this - seriously, what are you thinking?", ObsoleteIsError)]
        public static void BogoSort(this IList list, IComparer comparer = null)
        {
            if (list == null) throw new ArgumentNullException("list");

            comparer = comparer ?? Comparer.Default;
            // Repeats Shuffle until IsSorted reports the list in order under comparer.
            while (!list.IsSorted(comparer))
            {
                list.Shuffle();
            }
        }

        /// <summary>
        /// Sorts in place and returns the same list instance; an empty list gives end -1, which
        /// goes to insertion sort and does nothing.
        /// </summary>
        public static IList QuickSort(this IList list, IComparer comparer = null)
        {
            if (list == null) throw new ArgumentNullException("list");

            comparer = comparer ?? Comparer.Default;
            hybridSort(list, comparer, 0, list.Count - 1);
            return list;
        }
        
        public static IList<T> QuickSort<T>(this IList<T> list, IComparer<T> comparer = null)
        {
            if (list == null) throw new ArgumentNullException("list");

            // The generic list is sorted through the non-generic interface: a list that is not an
            // IList is sorted as a copy and written back, and a comparer that is not an IComparer
            // is wrapped.
            var items = list as IList ?? new List<T>(list);
            // Comparer<T>.Create gives an object that is also a non-generic IComparer, so a
            // generic-only comparer can reach the non-generic sort.
            QuickSort(items, comparer == null ? null : comparer as IComparer ?? Comparer<T>.Create(comparer.Compare));
            for (var i = 0; !ReferenceEquals(items, list) && i < items.Count; i++)
            {
                list[i] = (T)items[i];
            }
            return list;
        }

        public static void Sort<T>(this IList<T> list, IComparer<T> comparer = null)
        {
            QuickSort(list, comparer);
        }

        #endregion

        #region Private Methods

        private const int ParallelizationThreshold = 2048;
        private const double Log2 = 0.30102999566398119521373889472449;
        private static readonly MersenneTwister _rng;

        /// <summary>
        /// Seeds the shared generator once from four cryptographic random bytes, so pivot choices
        /// differ between runs.
        /// </summary>
        static ListExtensions()
        {
            using (var gen = RandomNumberGenerator.Create())
            {
                var bytes = new byte[4];
                gen.GetBytes(bytes);
                _rng = new MersenneTwister(BitConverter.ToInt32(bytes, 0));
            }
        }

        private static void hybridSort(IList list, IComparer comparer, int start, int end)
        {
            if (end - start < QuicksortPartitionCutoff)
            {
                // end is inclusive, so a range of ten or fewer elements stops here and is not
                // partitioned.
                insertionsort(list, comparer, start, end);
                return;
            }

            quicksort(list, comparer, start, end);
        }

        private static void insertionsort(IList list, IComparer comparer, int start, int end)
        {
            for (int i = start + 1; i <= end; i++)
            {
                var value = list[i];

                int j;
                // Shifts larger elements one place right until the slot for value is found, never
                // moving below start.
                for (j = i; j > start && comparer.Compare(list[j - 1], value) > 0; j--)
                {
                    list[j] = list[j - 1];
                }

                list[j] = value;
            }
        }

        private static void quicksort(IList list, IComparer comparer, int start, int end)
        {
            if (end <= start) return;

            var pivot = choosePivot(list, comparer, start, end);
            var partitionIndex = partition(list, comparer, start, end, pivot);

            // The test uses the whole list's Count, not the size of this range; the two halves are
            // disjoint, so the parallel branches write different slots.
            if (list.Count > ParallelizationThreshold)
            {
                Parallel.Invoke(
                    () => hybridSort(list, comparer, start, partitionIndex - 1),
                    () => hybridSort(list, comparer, partitionIndex + 1, end)
                );
            }
            else
            {
                hybridSort(list, comparer, start, partitionIndex - 1);
                hybridSort(list, comparer, partitionIndex + 1, end);
            }
        }

        /// <summary>
        /// Moves the pivot to right, moves smaller elements to the front, then puts the pivot at
        /// store; for [3,8,1,5] with pivot index 3, 3 and 1 are moved forward, giving [3,1,5,8] and
        /// returning 2.
        /// </summary>
        private static int partition(IList list, IComparer comparer, int left, int right, int pivotIndex)
        {
            var pivotValue = list[pivotIndex];
            swapValues(list, right, pivotIndex);
            int store = left;
            for (int i = left; i < right; i++)
            {
                if (comparer.Compare(list[i], pivotValue) < 0)
                {
                    swapValues(list, i, store);
                    store++;
                }
            }

            swapValues(list, store, right);
            return store;
        }

        private static void swapValues(IList list, int i1, int i2)
        {
            var value = list[i1];
            list[i1] = list[i2];
            list[i2] = value;
        }

        private static int choosePivot(IList list, IComparer comparer, int firstIndex, int lastIndex)
        {
            // Spans under 100 take one random index from _rng with bounds firstIndex and lastIndex
            // + 1.
            if (lastIndex - firstIndex < 100)
                return nextInt32(firstIndex, lastIndex + 1);

            var indexes = new int[3];
            generateRandomIndexes(indexes, firstIndex, lastIndex);

            var v1 = list[indexes[0]];
            var v2 = list[indexes[1]];
            var v3 = list[indexes[2]];

            int index;
            // Chooses among three sampled elements with two comparisons; for values 1, 5, 9 it
            // takes the second index.
            var cmp = comparer.Compare(v1, v2);
            if (cmp < 0)
            {
                cmp = comparer.Compare(v2, v3);
                index = cmp < 0 ? indexes[1] : indexes[2];
            }
            else
            {
                cmp = comparer.Compare(v1, v3);
                index = cmp > 0 ? indexes[2] : indexes[0];
            }

            return index;
        }

        private static void generateRandomIndexes(int[] indexes, int firstIndex, int lastIndex)
        {
            var count = lastIndex - firstIndex;
            // Log10(count) divided by Log2 is the base-2 logarithm, so bits is the register width
            // needed for count; for count 200 it is ceil(7.64) = 8.
            var bits = (int)System.Math.Ceiling(System.Math.Log10(count) / Log2);
            // The +1 keeps the seed above firstIndex, and so at least one.
            var seed = nextUInt32((uint)firstIndex, (uint)lastIndex) + 1;
            var lfsr = new MaximalLinearFeedbackShiftRegister(bits, seed);
            // The three indexes are three successive outputs of the same register.
            indexes[0] = generateIndex(firstIndex, lastIndex, lfsr);
            indexes[1] = generateIndex(firstIndex, lastIndex, lfsr);
            indexes[2] = generateIndex(firstIndex, lastIndex, lfsr);
        }

        private static int generateIndex(int firstIndex, int lastIndex, MaximalLinearFeedbackShiftRegister lfsr)
        {
            var value = lfsr.Next();
            // The remainder maps the register value into the range from firstIndex up to, but not
            // including, lastIndex.
            var result = value % (lastIndex - firstIndex) + firstIndex;
            return (int)result;
        }

        private static int nextInt32(int start, int until)
        {
            // The lock is needed because parallel sort branches share one generator instance.
            lock (_rng)
                return _rng.Next(start, until);
        }

        private static uint nextUInt32(uint start, uint until)
        {
            lock (_rng)
                return _rng.NextUInt32(start, until);
        }

        #endregion
    }
}
