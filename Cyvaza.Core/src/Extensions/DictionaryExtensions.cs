/*
 * Extension methods that find the entry with the largest or smallest value in a dictionary, copy a
 * dictionary into a new Dictionary, and append a sequence to a collection. The min and max helpers
 * reject null and empty input up front with ArgumentNullException and ArgumentException. They
 * compare only the values, using Comparer<TValue>.Default, so the keys play no part in the choice.
 */
namespace Cyvaza.Core.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <remarks>
    /// http://extensionmethod.net/Details.aspx?ID=135
    /// </remarks>
    public static partial class DictionaryExtensions
    {
        public static KeyValuePair<TKey, TValue> MaxKeyValuePair<TKey, TValue>(this IDictionary<TKey, TValue> source)
        {
            if (source == null) { throw new ArgumentNullException("source"); }
            if (source.Count == 0) { throw new ArgumentException("Dictionary is empty.", "source"); }

            // A linear scan from the first pair; the strict > lets the earliest pair in
            // enumeration order win ties. Example: {a:3, b:3} gives a.
            var result = source.First();

            var comparer = Comparer<TValue>.Default;

            foreach (var kvp in source)
            {
                if (comparer.Compare(kvp.Value, result.Value) > 0)
                {
                    result = kvp;
                }
            }

            return result;
        }

        public static KeyValuePair<TKey, TValue> MinKeyValuePair<TKey, TValue>(this IDictionary<TKey, TValue> source)
        {
            if (source == null) { throw new ArgumentNullException("source"); }
            if (source.Count == 0) { throw new ArgumentException("Dictionary is empty.", "source"); }

            // The same scan with a strict <, so the earliest of several smallest pairs wins.
            var result = source.First();

            var comparer = Comparer<TValue>.Default;

            foreach (var kvp in source)
            {
                if (comparer.Compare(kvp.Value, result.Value) < 0)
                {
                    result = kvp;
                }
            }

            return result;
        }

        public static TKey MaxKey<TKey, TValue>(this IDictionary<TKey, TValue> source)
        {
            if (source == null) { throw new ArgumentNullException("source"); }
            if (source.Count == 0) { throw new ArgumentException("Dictionary is empty.", "source"); }

            // Aggregate keeps v1 only when it is strictly greater, so the later pair wins ties:
            // {a:3, b:3} gives b here but a from MaxKeyValuePair.
            return source.Aggregate((v1, v2) => Comparer<TValue>.Default.Compare(v1.Value, v2.Value) > 0 ? v1 : v2).Key;
        }

        /// <summary>
        /// Returns the mininimum key.
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TKey MinKey<TKey, TValue>(this IDictionary<TKey, TValue> source)
        {
            if (source == null) { throw new ArgumentNullException("source"); }
            if (source.Count == 0) { throw new ArgumentException("Dictionary is empty.", "source"); }

            // As in MaxKey, ties go to the later pair, since v1 is kept only when strictly
            // smaller.
            return source.Aggregate((v1, v2) => Comparer<TValue>.Default.Compare(v1.Value, v2.Value) < 0 ? v1 : v2).Key;
        }

        /// <summary>
        /// Returns the maximum value.
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TValue Max<TKey, TValue>(this IDictionary<TKey, TValue> source)
        {
            if (source == null) { throw new ArgumentNullException("source"); }
            // Without this check, an empty dictionary would make Enumerable.Max return null for a
            // reference TValue and throw InvalidOperationException for a value type; Max also
            // skips null values.
            if (source.Count == 0) { throw new ArgumentException("Dictionary is empty.", "source"); }

            return source.Max(kvp => kvp.Value);
        }

        /// <summary>
        /// Returns the minimum value.
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TValue Min<TKey, TValue>(this IDictionary<TKey, TValue> source)
        {
            if (source == null) { throw new ArgumentNullException("source"); }
            if (source.Count == 0) { throw new ArgumentException("Dictionary is empty.", "source"); }

            // Enumerable.Min behaves like Max above and skips null values when TValue is a
            // reference type.
            return source.Min(kvp => kvp.Value);
        }

        /// <summary>
        /// Returns a copy of the dictionary.
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IDictionary<TKey, TValue> Copy<TKey, TValue>(this IDictionary<TKey, TValue> source)
        {
            if (source == null) { throw new ArgumentNullException("source"); }

            // Every branch yields the same thing: a new Dictionary with the default key comparer
            // holding the same pairs. A custom comparer on the source, such as case-insensitive
            // keys, is not carried over, and the values themselves are not cloned.
            switch (source.Count)
            {
                case 0: return new Dictionary<TKey, TValue>();
                case 1:
                    {
                        var first = source.First();
                        return new Dictionary<TKey, TValue>() { { first.Key, first.Value } };
                    }
                default:
                    var copy = new Dictionary<TKey, TValue>();
                    foreach (var kvp in source)
                    {
                        copy.Add(kvp.Key, kvp.Value);
                    }
                    return copy;
            }
        }

        public static ICollection<T> Add<T>(this ICollection<T> source, IEnumerable<T> collection)
        {
            if (source == null) { throw new ArgumentNullException("source"); }
            // A null collection means there is nothing to add, and source comes back unchanged.
            if (collection == null) { return source; }

            // Adding a collection to itself would change it while the foreach below enumerates it;
            // only the same reference is caught here.
            if (source == collection)
            {
                throw new InvalidOperationException("Cannot add a list to itself.");
            }

            foreach (T item in collection)
            {
                source.Add(item);
            }

            // source is returned so that calls can be chained.
            return source;
        }
    }
}
