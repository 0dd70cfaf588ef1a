// Stand-in for HashMultiMap of FSharp.PowerPack (not served), with the members Cyvaza.Core calls:
// a dictionary that keeps every value added under a key. The indexer, TryGetValue and Remove see
// the latest value of a key; FindAll gives all of them in the order they were added.
namespace Microsoft.FSharp.Collections
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public class HashMultiMap<TKey, TValue> : IDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, List<TValue>> _table;

        public HashMultiMap(IEqualityComparer<TKey> comparer)
        {
            _table = new Dictionary<TKey, List<TValue>>(comparer ?? EqualityComparer<TKey>.Default);
        }

        public TValue this[TKey key]
        {
            get
            {
                List<TValue> values;
                if (!_table.TryGetValue(key, out values)) throw new KeyNotFoundException();
                return values[values.Count - 1];
            }
            set
            {
                List<TValue> values;
                if (_table.TryGetValue(key, out values)) values[values.Count - 1] = value;
                else Add(key, value);
            }
        }

        public ICollection<TKey> Keys
        {
            get { return _table.Keys; }
        }

        public ICollection<TValue> Values
        {
            get { return this.Select(kvp => kvp.Value).ToList(); }
        }

        public int Count
        {
            get { return _table.Values.Sum(v => v.Count); }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(TKey key, TValue value)
        {
            List<TValue> values;
            if (!_table.TryGetValue(key, out values)) _table.Add(key, values = new List<TValue>());
            values.Add(value);
        }

        public IEnumerable<TValue> FindAll(TKey key)
        {
            List<TValue> values;
            return _table.TryGetValue(key, out values) ? values.ToList() : new List<TValue>();
        }

        public bool ContainsKey(TKey key)
        {
            return _table.ContainsKey(key);
        }

        public bool Remove(TKey key)
        {
            List<TValue> values;
            if (!_table.TryGetValue(key, out values)) return false;
            values.RemoveAt(values.Count - 1);
            if (values.Count == 0) _table.Remove(key);
            return true;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            List<TValue> values;
            value = _table.TryGetValue(key, out values) ? values[values.Count - 1] : default(TValue);
            return values != null;
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            _table.Clear();
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            List<TValue> values;
            return _table.TryGetValue(item.Key, out values) && values.Contains(item.Value);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            this.ToList().CopyTo(array, arrayIndex);
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            List<TValue> values;
            if (!_table.TryGetValue(item.Key, out values) || !values.Remove(item.Value)) return false;
            if (values.Count == 0) _table.Remove(item.Key);
            return true;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _table.SelectMany(kvp => kvp.Value.Select(v => new KeyValuePair<TKey, TValue>(kvp.Key, v))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
