using System;
using System.Collections.Generic;
using System.Linq;
using Cyvaza.Core.Collections;
using Microsoft.FSharp.Collections;

namespace Cyvaza.Core.Extensions
{
	public static partial class DictionaryExtensions
	{
		/// <summary>
		/// Gets the value of an item specified by key, or default
		/// value if not found.
		/// </summary>
		/// <typeparam name="TKey">The type of the keys.</typeparam>
		/// <typeparam name="TValue">The type of the values.</typeparam>
		/// <param name="table">The dictionary.</param>
		/// <param name="key">The key.</param>
		/// <returns>The value for <paramref name="key"/> or default value if
		/// <paramref name="key"/> isn't found.</returns>
		public static TValue GetValueOrDefault<TKey, TValue>(
				this IDictionary<TKey, TValue> table, TKey key)
		{
            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            TValue value;
			return table.TryGetValue(key, out value) ? 
                    value : default(TValue);
		}

		/// <summary>
		/// Compares two dictionaries by content; both null gives true, exactly one null gives
		/// false. Null comparers fall back to the defaults.
		/// </summary>
		public static bool AreContentsEqualWith<TKey, TValue>(
			this IDictionary<TKey, TValue> left, IDictionary<TKey, TValue> right, 
            IEqualityComparer<TKey> keyEquality = null, IEqualityComparer<TValue> valueEquality = null)
		{
			// object.Equals covers the case of the same reference and the case of both null before
			// any count is read.
			if (object.Equals(left, right))
			{
				return true;
			}

			if (object.ReferenceEquals(left, null) ||
					object.ReferenceEquals(right, null))
			{
				return false;
			}

			// Equal counts together with every left key existing in right means the key sets
			// match, so no check from the right side is needed.
			if (left.Count != right.Count)
			{
				return false;
			}
		    
			keyEquality = keyEquality ?? EqualityComparer<TKey>.Default;
			valueEquality = valueEquality ?? EqualityComparer<TValue>.Default;
			// Builds the lookup with keyEquality so key matching follows the given comparer, not
			// right's own comparer.
			var rightKeys = right.Keys.ToSet(keyEquality);
			foreach (TKey leftKey in left.Keys)
			{
				// The value is read before the key is checked, so left's indexer must succeed for
				// each of its own keys.
				TValue leftValue = left[leftKey];
				if (!rightKeys.Contains(leftKey))
				{
					return false;
				}
                
				// Right's own comparer may disagree with keyEquality; then the key is found among
				// right's pairs with keyEquality.
				TValue rightValue = right.ContainsKey(leftKey)
						? right[leftKey]
						: right.First(p => keyEquality.Equals(p.Key, leftKey)).Value;
				if (!valueEquality.Equals(
						leftValue, rightValue))
				{
					return false;
				}
			}

			return true;
		}

		public static IReadOnlyDictionary<TKey, TValue> AsReadOnly<TKey, TValue>(
				this IDictionary<TKey, TValue> source)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			// This is a wrapper, not a snapshot: later changes to source show through the returned
			// view.
			return new System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>(source);
		}

		/// <summary>
		/// Groups the values by the selected key into a multi-valued map; values that share a key
		/// are all kept, in the order of the source.
		/// </summary>
		public static HashMultiMap<TKey, TValue> ToMultiValueDictionary<TKey, TValue>(
				this IEnumerable<TValue> source, Func<TValue, TKey> keySelectorFunc, 
				IEqualityComparer<TKey> keyEqualityComparer = null)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			if (keySelectorFunc == null)
			{
				throw new ArgumentNullException("keySelectorFunc");
			}

			// A null comparer falls back to the default equality for TKey.
			var result = new HashMultiMap<TKey, TValue>(keyEqualityComparer ?? EqualityComparer<TKey>.Default);
			foreach (TValue value in source)
			{
				result.Add(keySelectorFunc(value), value);
			}

			return result;
		}

        /// <summary>
        /// Gets a value from the specified dictionary.
        /// </summary>
        /// <typeparam name="TKey">The type of the key.</typeparam>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="dictionary">The dictionary.</param>
        /// <param name="key">The key.</param>
        /// <param name="defaultValue">The default value that is returned
        /// when the specified <paramref name="key"/> is not found in the
        /// specified <paramref name="dictionary"/>.</param>
        /// <returns>A value from <paramref name="dictionary"/> with the
        /// associated <paramref name="key"/>; otherwise, <paramref name="defaultValue"/>
        /// when the specified <paramref name="key"/> is not found in the specified
        /// <paramref name="dictionary"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="dictionary"/> is
        /// <see langword="null"/>.</exception>
        public static TValue GetValueOrDefault<TKey, TValue>(
             this IDictionary<TKey, TValue> dictionary, 
             TKey key, TValue defaultValue = default(TValue))
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException("dictionary");
            }

            TValue value;
            // Differs from the overload above only by the caller-supplied fallback; a call with
            // two arguments matches both, so the compiler picks the one without the optional
            // parameter.
            return dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Adds all a given set of key/value pairs to a dictionary.
        /// </summary>
        /// <typeparam name="TKey">The type of key in the dictionary.</typeparam>
        /// <typeparam name="TValue">The type of values in the dictionary.</typeparam>
        /// <param name="dictionary">The dictionary to add the values to.</param>
        /// <param name="pairs">The key/value pairs to add to the dictionary.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dictionary"/> is
        /// <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="pairs"/> is
        /// <see langword="null"/>.</exception>
        public static void AddAll<TKey, TValue>(this IDictionary<TKey, TValue> dictionary,
            IEnumerable<KeyValuePair<TKey, TValue>> pairs)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException("dictionary");
            }

            if (pairs == null)
            {
                throw new ArgumentNullException("pairs");
            }

            foreach (var pair in pairs)
            {
                // Writes through the indexer, so a duplicate key overwrites the earlier value
                // (last one wins) instead of throwing as Add would.
                dictionary[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Adds all a given sequence of values to a dictionary using the
        /// specified selector to extract the keys.
        /// </summary>
        /// <typeparam name="TKey">The type of key in the dictionary.</typeparam>
        /// <typeparam name="TValue">The type of values in the dictionary.</typeparam>
        /// <param name="dictionary">The dictionary to add the values to.</param>
        /// <param name="values">The sequence of values to add to the dictionary.</param>
        /// <param name="keySelector">The delegate used to extract the key
        /// to associate with each specified value in <paramref name="values"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dictionary"/> is
        /// <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="values"/> is
        /// <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="keySelector"/> is
        /// <see langword="null"/>.</exception>
        public static void AddAll<TKey, TValue>(this IDictionary<TKey, TValue> dictionary,
            IEnumerable<TValue> values, Func<TValue, TKey> keySelector)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException("dictionary");
            }

            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }

            // The selector runs lazily while this enumerates, once for each value, so an exception
            // from it leaves the earlier pairs already added.
            dictionary.AddAll(
                values.Select(v => new KeyValuePair<TKey, TValue>(
                    keySelector(v), v)));
        }

        /// <summary>
        /// Adds all a given sequence of values to a dictionary using the specified
        /// selectors to extract the keys and values.
        /// </summary>
        /// <typeparam name="TKey">The type of key in the dictionary.</typeparam>
        /// <typeparam name="TValue">The type of values in the dictionary.</typeparam>
        /// <typeparam name="TElement">The type of elements in the <paramref name="items"/> sequence.</typeparam>
        /// <param name="dictionary">The dictionary to add the values to.</param>
        /// <param name="items">The sequence of values to add to the dictionary.</param>
        /// <param name="keySelector">The delegate used to extract the key
        /// to associate with each specified value in <paramref name="items"/>.</param>
        /// <param name="valueSelector">The delegate used to extract the value 
        /// to associate with each specified value in <paramref name="items"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dictionary"/> is
        /// <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="items"/> is
        /// <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="keySelector"/> is
        /// <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="valueSelector"/> is
        /// <see langword="null"/>.</exception>
        public static void AddAll<TKey, TValue, TElement>(
            this IDictionary<TKey, TValue> dictionary,
            IEnumerable<TElement> items, Func<TElement, TKey> keySelector,
            Func<TElement, TValue> valueSelector)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException("dictionary");
            }

            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }

            if (valueSelector == null)
            {
                throw new ArgumentNullException("valueSelector");
            }

            dictionary.AddAll(
                items.Select(i => new KeyValuePair<TKey, TValue>(
                    keySelector(i), valueSelector(i))));
        }

        /// <summary>
        /// Removes all values from a dictionary with a given sequence of keys.
        /// </summary>
        /// <typeparam name="TKey">The type of key in the dictionary.</typeparam>
        /// <typeparam name="TValue">The type of values in the dictionary.</typeparam>
        /// <param name="dictionary">The dictionary whose values ought to be removed.</param>
        /// <param name="keys">The keys belonging to the entries to remove from the dictionary.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dictionary"/> is
        /// <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="keys"/> is
        /// <see langword="null"/>.</exception>
        public static void RemoveAll<TKey, TValue>(this IDictionary<TKey, TValue> dictionary,
            IEnumerable<TKey> keys)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException("dictionary");
            }

            if (keys == null)
            {
                throw new ArgumentNullException("keys");
            }

            // Keys that are not present are skipped silently, because Remove just returns false
            // for them.
            foreach (var key in keys)
            {
                dictionary.Remove(key);
            }
        }

        /// <summary>
        /// Remove all key/value pairs from a dictionary with keys matching a given function.
        /// </summary>
        /// <typeparam name="TKey">The type of key in the dictionary.</typeparam>
        /// <typeparam name="TValue">The type of values in the dictionary.</typeparam>
        /// <param name="dictionary">The dictionary whose entries ought to be removed.</param>
        /// <param name="filter">The filter to determine whether or not to remove
        /// a key and value from the dictionary.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dictionary"/> is
        /// <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="filter"/> is
        /// <see langword="null"/>.</exception>
        public static void RemoveAll<TKey, TValue>(this IDictionary<TKey, TValue> dictionary,
            Func<TKey, bool> filter)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException("dictionary");
            }

            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            // ToList collects the matching keys before removing any; removing while enumerating
            // Keys would invalidate the enumerator.
            var keys = dictionary.Keys.Where(filter).ToList();
            dictionary.RemoveAll(keys);
        }
	}
}
