/*
 * Supplies a shared, always-empty, read-only dictionary that implements both the generic and
 * non-generic dictionary interfaces. Lookups report absence, counts are zero, enumerations yield
 * nothing and copies leave the target untouched, while every mutating member throws
 * NotSupportedException. Key and value collections and enumerators are borrowed from a static
 * empty Dictionary<K,V> rather than built here. The only instance is the static Value, one per
 * closed K,V pair, since the constructor is private.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cyvaza.Core.Collections
{
    [Serializable]
    public class EmptyDictionary<K,V> :
            IDictionary<K, V>,
            IDictionary
    {
        /// <summary>
        /// Static, so one empty Dictionary per K,V pair backs the Keys, Values and enumerator
        /// members; nothing ever adds to it, so it stays empty.
        /// </summary>
        private static readonly Dictionary<K, V> _emptyEntries = new Dictionary<K, V>();

        private EmptyDictionary()
        {
        }

        #region IDictionary Members

        // Note: we don't implement TryGetValue explicitly because we
        // want to retain our throw exception behavior on get_Item
        public bool TryGetValue(K key, out V value)
        {
            // Mirrors Dictionary.TryGetValue on a miss: the out value is default(V), such as 0 for
            // int or null for a reference type.
            value = default(V);
            return false;
        }

        /// <summary>
        /// Returns the collection of keys.
        /// </summary>
        ICollection<K> IDictionary<K, V>.Keys
        {
            get { return _emptyEntries.Keys; }
        }

        ICollection<V> IDictionary<K, V>.Values
        {
            get { return _emptyEntries.Values; }
        }

        ICollection IDictionary.Keys
        {
            get { return _emptyEntries.Keys; }
        }

        ICollection IDictionary.Values
        {
            get { return _emptyEntries.Values; }
        }

        public bool ContainsKey(K key)
        {
            return false;
        }

        public void Add(K key, V value)
        {
            throw new NotSupportedException("Dictionary is read-only");
        }

        public bool Remove(K key)
        {
            throw new NotSupportedException("Dictionary is read-only");
        }

        void IDictionary.Clear()
        {
            throw new NotSupportedException("Dictionary is read-only");
        }

        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            // Delegates to the backing dictionary's own non-generic enumerator, whose first
            // MoveNext returns false.
            return ((IDictionary)_emptyEntries).GetEnumerator();
        }

        public void Remove(object key)
        {
            throw new NotSupportedException("Dictionary is read-only");
        }

        V IDictionary<K, V>.this[K key]
        {
            // Reads always throw, matching a normal dictionary's behaviour for a missing key;
            // callers that want a soft miss use TryGetValue.
            get { throw new KeyNotFoundException(); }
            set { throw new NotSupportedException("Dictionary is read-only"); }
        }

        object IDictionary.this[object key]
        {
            get { throw new KeyNotFoundException("EmptyDictionary is empty."); }
            set { throw new NotSupportedException("Dictionary is read-only"); }
        }

        #endregion

        #region IEnumerable<KeyValuePair<K, V>> Members

        IEnumerator<KeyValuePair<K, V>>
            IEnumerable<KeyValuePair<K, V>>.GetEnumerator()
        {
            // The cast boxes Dictionary's struct enumerator into the interface type it already
            // implements.
            return (IEnumerator<KeyValuePair<K, V>>)_emptyEntries.GetEnumerator();
        }

        //  This is here because (strangely) the base IDictionary type
        //  does not have this method and we need it for 
        //  <C>System.Linq.Enumerable.OfType<Foo></C> when the underlying 
        //  collection is an ordered collection.
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Routes the non-generic enumeration through the generic one above, so both yield the
            // same empty sequence.
            return ((IEnumerable<KeyValuePair<K, V>>)this).GetEnumerator();
        }

        #endregion

        #region ICollection<KeyValuePair<K, V>> Members

        public void Add(KeyValuePair<K, V> item)
        {
            throw new NotSupportedException("Dictionary is read-only");
        }

        void ICollection<KeyValuePair<K, V>>.Clear()
        {
            throw new NotSupportedException("Dictionary is read-only");
        }

        public bool Contains(KeyValuePair<K, V> item)
        {
            return false;
        }

        /// <summary>
        /// Copies zero entries, so array and arrayIndex are not examined and the array is left as
        /// it was.
        /// </summary>
        public void CopyTo(KeyValuePair<K, V>[] array,
                                                    int arrayIndex)
        {
            // Nothing to do
        }

        public bool Remove(KeyValuePair<K, V> item)
        {
            throw new NotSupportedException("Dictionary is read-only");
        }

        public void CopyTo(Array array, int index)
        {
            // Nothing to do
        }

        int ICollection.Count
        {
            get { return 0; }
        }

        public object SyncRoot
        {
            // Locking on SyncRoot locks the singleton instance itself, shared by every user of
            // Value.
            get { return this; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        int ICollection<KeyValuePair<K, V>>.Count
        {
            get { return 0; }
        }

        #endregion

        #region IDictionary Members

        bool IDictionary.IsReadOnly
        {
            get { return true; }
        }

        public bool IsFixedSize
        {
            get { return true; }
        }

        #endregion

        #region ICollection<KeyValuePair<K, V>> Members

        bool ICollection<KeyValuePair<K, V>>.IsReadOnly
        {
            get { return true; }
        }

        #endregion

        #region IDictionary Members

        public bool Contains(object key)
        {
            return false;
        }

        public void Add(object key, object value)
        {
            throw new NotSupportedException("Dictionary is read-only");
        }

        #endregion

        /// <summary>
        /// The only instance for each K,V combination, reached as EmptyDictionary&lt;K,V&gt;.Value.
        /// </summary>
        public static readonly EmptyDictionary<K, V> Value =
            new EmptyDictionary<K, V>();
    }
}
