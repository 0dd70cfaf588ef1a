/*
 * Extends the scoped dictionary so its local layer is an F# HashMultiMap, which can hold several
 * values per key. FindAll returns every value for a key, taken from one layer only.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Collections;

namespace Cyvaza.Core.Collections
{
	public class ScopedMultiDictionary<TKey, TValue> : ScopedDictionary<TKey, TValue>
	{
		public ScopedMultiDictionary(IDictionary<TKey, TValue> previous)
			: base(previous)
		{
		}

		public ScopedMultiDictionary(IDictionary<TKey, TValue> previous, IEnumerable<KeyValuePair<TKey, TValue>> items) 
			: base(previous, items)
		{
		}

		public ScopedMultiDictionary(IDictionary<TKey, TValue> previous, IEqualityComparer<TKey> equalityComparer) 
			: base(previous, equalityComparer)
		{
		}

		public ScopedMultiDictionary(IDictionary<TKey, TValue> previous, IEnumerable<KeyValuePair<TKey, TValue>> items, IEqualityComparer<TKey> equalityComparer) 
			: base(previous, items, equalityComparer)
		{
		}

		public IEnumerable<TValue> FindAll(TKey key)
		{
			// The cast relies on CreateStorage below having produced a HashMultiMap.
			var storage = Storage as HashMultiMap<TKey, TValue>;
			if (storage.ContainsKey(key))
				return storage.FindAll(key);

			var previous = Previous as HashMultiMap<TKey, TValue>;
			// A plain previous dictionary can supply at most one value, so it yields a one-element
			// array or an empty sequence.
			return previous == null
			       	? (Previous.TryGetValue(key, out var val) 
			       		? new[] {val}
			       		: Enumerable.Empty<TValue>())
			       	: previous.FindAll(key);
		}

		protected override IDictionary<TKey, TValue> CreateStorage(IEqualityComparer<TKey> comparer)
		{
			return new HashMultiMap<TKey, TValue>(comparer);
		}
	}
}
