/*
 * Layers a writable dictionary over an existing one: lookups check the local storage first and
 * fall back to the previous dictionary, while every write or removal touches only the local
 * storage. Key listings, Count and enumeration are computed afresh on each call from the union of
 * both layers' keys. A subclass chooses the storage type by overriding CreateStorage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyvaza.Core.Extensions;

namespace Cyvaza.Core.Collections
{
	public class ScopedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
	{
		/// <summary>
		/// The outer scope. It is read but never modified here.
		/// </summary>
		private readonly IDictionary<TKey, TValue> _previous;
		/// <summary>
		/// The local layer. Its entries shadow same-keyed entries in _previous.
		/// </summary>
		private readonly IDictionary<TKey, TValue> _storage;
		private readonly IEqualityComparer<TKey> _comparer;

		public ScopedDictionary(IDictionary<TKey, TValue> previous)
		{
			if (previous == null) throw new ArgumentNullException("previous");

			_previous = previous;
			_comparer = EqualityComparer<TKey>.Default;
			// CreateStorage is virtual and runs before any subclass constructor body, so an
			// override must not depend on fields set in the subclass.
			_storage = CreateStorage(_comparer);
		}

		public ScopedDictionary(IDictionary<TKey, TValue> previous, IEnumerable<KeyValuePair<TKey, TValue>> items)
		{
			if (previous == null) throw new ArgumentNullException("previous");
			if (items == null) throw new ArgumentNullException("items");

			_previous = previous;
			_comparer = EqualityComparer<TKey>.Default;
			_storage = CreateStorage(_comparer);
			Storage.AddAll(items);
		}

		public ScopedDictionary(IDictionary<TKey, TValue> previous, IEqualityComparer<TKey> equalityComparer)
		{
			if (previous == null) throw new ArgumentNullException("previous");
			if (equalityComparer == null) throw new ArgumentNullException("equalityComparer");

			_previous = previous;
			_comparer = equalityComparer;
			_storage = CreateStorage(_comparer);
		}

		public ScopedDictionary(IDictionary<TKey, TValue> previous, IEnumerable<KeyValuePair<TKey, TValue>> items, IEqualityComparer<TKey> equalityComparer)
		{
			if (previous == null) throw new ArgumentNullException("previous");
			if (items == null) throw new ArgumentNullException("items");
			if (equalityComparer == null) throw new ArgumentNullException("equalityComparer");

			_previous = previous;
			_comparer = equalityComparer;
			_storage = CreateStorage(_comparer);
			Storage.AddAll(items);
		}

		#region Implementation of IEnumerable

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			// Each key is resolved through the indexer, so a key in both layers yields the local
			// value exactly once.
			return UnionedKeys.Select(k => new KeyValuePair<TKey, TValue>(k, this[k])).GetEnumerator();
		}

		#endregion

		#region Implementation of ICollection<KeyValuePair<TKey,TValue>>

		void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
		{
			Storage.Add(item);
		}

		public void Clear()
		{
			// Clears only the local layer, so the previous dictionary's entries are still visible
			// afterwards.
			Storage.Clear();
		}

		bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
		{
			return Storage.Contains(item) || Previous.Contains(item);
		}

		void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, Int32 arrayIndex)
		{
			// Writes pairs in enumeration order starting at arrayIndex. The number written equals
			// Count.
			foreach (var pair in this) array[arrayIndex++] = pair;
		}

		bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
		{
			// Only local pairs can be removed. A pair held by the previous dictionary remains.
			return Storage.Remove(item);
		}

		public Int32 Count
		{
			// Builds the full key union on every call, so this is linear in the size of both
			// layers.
			get { return UnionedKeys.Count; }
		}

		public Boolean IsReadOnly
		{
			get { return Storage.IsReadOnly; }
		}

		#endregion

		#region Implementation of IDictionary<TKey,TValue>

		public Boolean ContainsKey(TKey key)
		{
			return Storage.ContainsKey(key) || Previous.ContainsKey(key);
		}

		public void Add(TKey key, TValue value)
		{
			Storage.Add(key, value);
		}

		public Boolean Remove(TKey key)
		{
			// Returns false for a key that exists only in the previous dictionary, and that key
			// stays visible.
			return Storage.Remove(key);
		}

		public Boolean TryGetValue(TKey key, out TValue value)
		{
			// If storage misses, its out value is overwritten by the second lookup, so the caller
			// gets the previous layer's result.
			return Storage.TryGetValue(key, out value) || Previous.TryGetValue(key, out value);
		}

		public ICollection<TKey> Keys
		{
			// A new set on each call. Changing it does not change this dictionary.
			get { return UnionedKeys; }
		}

		public ICollection<TValue> Values
		{
			// A read-only snapshot taken when the property is read, in the same key order as the
			// union set.
			get { return UnionedKeys.Select(k => this[k]).ToList().AsReadOnly(); }
		}

		private ISet<TKey> UnionedKeys
		{
			get
			{
				// The set uses _comparer, so keys from both layers are merged by this dictionary's
				// equality. For example, under a case-insensitive comparer, "A" in previous and
				// "a" in storage count as one key.
				var keys = Previous.Keys.ToSet(_comparer);
				keys.UnionWith(Storage.Keys);
				return keys;
			}
		}

		protected IDictionary<TKey, TValue> Storage
		{
			get { return _storage; }
		}

		protected IDictionary<TKey, TValue> Previous
		{
			get { return _previous; }
		}

		public TValue this[TKey key]
		{
			// Falls through to the previous dictionary's indexer when the key is not local, so a
			// missing key fails there.
			get { return Storage.ContainsKey(key) ? Storage[key] : Previous[key]; }
			set
			{
				if (key == null) throw new ArgumentNullException("key");

				// Assignment always lands in the local layer, shadowing any previous value without
				// altering it.
				Storage[key] = value;
			}
		}

		#endregion

		#region Implementation of IEnumerable

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		protected virtual IDictionary<TKey, TValue> CreateStorage(IEqualityComparer<TKey> comparer)
		{
			return new Dictionary<TKey, TValue>(comparer);
		}
	}
}
