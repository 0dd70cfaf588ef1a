using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Cyvaza.Core.Extensions;

namespace Cyvaza.Core.Collections {
    /// <summary>
    /// Provides a thread-safe collection of unique values by wrapping a <see cref="ConcurrentDictionary{TKey,TValue}"/>.
    /// </summary>
    /// <typeparam name="T">The type of items included in the collection.</typeparam>
    public class ConcurrentSet<T> : ISet<T> {
        /// <summary>
        /// Initial bucket capacity handed to the dictionary by the concurrency-level constructors;
        /// the other constructors keep the dictionary's own default.
        /// </summary>
        private const int InitialCapacity = 4;

        /// <summary>
        /// Only the keys carry the set; every value stored is null.
        /// </summary>
        readonly ConcurrentDictionary<T, object> _internalSet;
        /// <summary>
        /// Stays null when no comparer is passed, so Comparer falls back to the default.
        /// </summary>
        readonly IEqualityComparer<T> _comparer;

        public ConcurrentSet() {
            _internalSet = new ConcurrentDictionary<T, object>();
        }

        public ConcurrentSet(int concurrencyLevel) {
            _internalSet = new ConcurrentDictionary<T, object>(concurrencyLevel, InitialCapacity);
        }

        public ConcurrentSet(IEqualityComparer<T> equalityComparer) {
            _comparer = equalityComparer;
            _internalSet = new ConcurrentDictionary<T, object>(equalityComparer);
        }

        public ConcurrentSet(int concurrencyLevel, IEqualityComparer<T> equalityComparer) {
            _comparer = equalityComparer;
            _internalSet = new ConcurrentDictionary<T, object>(concurrencyLevel, InitialCapacity, equalityComparer);
        }

        public IEqualityComparer<T> Comparer {
            get { return _comparer ?? EqualityComparer<T>.Default; }
        }

        public int Count {
            get { return _internalSet.Count; }
        }

        /// <summary>
        /// The matches are copied to a list before removing, so the predicate runs over a snapshot
        /// of the keys; items added while it runs are not tested.
        /// </summary>
        public IEnumerable<T> RemoveWhere(Func<T, bool> predicate) {
            var removeSet = _internalSet.Keys.Where(predicate).ToList();
            return TryExceptWith(removeSet);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        public IEnumerator<T> GetEnumerator() {
            // Keys is a snapshot collection, so enumeration does not throw if other threads modify
            // the set meanwhile.
            return _internalSet.Keys.GetEnumerator();
        }

        /// <summary>
        /// Attempts to modify the <see cref="ISet{T}"/> to contain all elements that are present in itself, the specified 
        /// collection, or both.
        /// </summary>
        /// <remarks>
        /// This is not a non-destructive union of sets.  As this implementation wraps a <see cref="ConcurrentDictionary{TKey,TValue}"/>,
        /// it is unable to perform transactional operations that guarantee modifications are not preempted.  Therefore
        /// any items that are not added are returned as an enumerable collection that can be potentially processed.
        /// 
        /// Additionally, it accepts duplicate items in the input collection: any duplicates are ignored.
        /// </remarks>
        /// <param name="other">The collection to add.</param>
        public IEnumerable<T> TryUnionWith(IEnumerable<T> other) {
            if (other == null) {
                throw new ArgumentNullException("other");
            }
            var removeItems = new List<T>();
            foreach (var item in other) {
                // ContainsKey first skips the add for items already present, so only a lost TryAdd
                // race puts an item in the returned list.
                if (!_internalSet.ContainsKey(item)) {
                    if ( !_internalSet.TryAdd(item, null) ) {
                        removeItems.Add(item);
                    }
                }
            }
            return removeItems;
        }

        /// <summary>
        /// Attempts to modify the <see cref="ISet{T}" /> to contain only elements that are present in that object and in the 
        /// specified collection.
        /// </summary>
        /// <remarks>
        /// This is not a non-destructive intersection of sets.  As this implementation wraps a <see cref="ConcurrentDictionary{TKey,TValue}" />,
        /// it is unable to perform transactional operations that guarantee modifications are not preempted.  Therefore
        /// any items that are not added are returned as an enumerable collection that can be potentially processed.
        /// 
        /// Additionally, it accepts duplicate items in the input collection: any duplicates are ignored.
        /// </remarks>
        /// <param name="other">The collection to compare to the current set.</param>
        public IEnumerable<T> TryIntersectWith(IEnumerable<T> other) {
            if (other == null) {
                throw new ArgumentNullException("other");
            }

            var otherCollection = other as ICollection<T>;
            // An empty collection intersects to nothing, so the set is cleared at once; a lazy
            // enumerable skips this and takes the general path.
            if (otherCollection != null && otherCollection.Count == 0) {
                Clear();
                return Enumerable.Empty<T>();
            }
            
            // The copy of the current members uses this set's comparer, so items of other equal
            // under it are retained.
            var unretainedSet = new HashSet<T>(this, Comparer);
            unretainedSet.ExceptWith(other);
            var removeItems = new List<T>();
            foreach (var item in unretainedSet) {
                object removedItem;
                // A failed remove means another thread removed the item first; it is returned to
                // the caller.
                if ( !_internalSet.TryRemove(item, out removedItem) ) {
                    removeItems.Add(item);
                }
            }
            return removeItems;
        }

        /// <summary>
        /// Attempts to modify the <see cref="ISet{T}"/> to remove all elements that are present in the specified collection.
        /// </summary>
        /// <remarks>
        /// This is not a non-destructive difference of sets.  As this implementation wraps a <see cref="ConcurrentDictionary{TKey,TValue}" />,
        /// it is unable to perform transactional operations that guarantee modifications are not preempted.  Therefore
        /// any items that are not added are returned as an enumerable collection that can be potentially processed.
        /// 
        /// Additionally, it accepts duplicate items in the input collection: any duplicates are ignored.
        /// </remarks>
        /// <param name="other">The collection to compare to the current set.</param>
        public IEnumerable<T> TryExceptWith(IEnumerable<T> other) {
            if (other == null) {
                throw new ArgumentNullException("other");
            }
            var otherCollection = other as ICollection<T>;
            // An empty collection removes nothing; a lazy enumerable that proves empty still takes
            // the full path.
            if (otherCollection != null && otherCollection.Count == 0) {
                return Enumerable.Empty<T>();
            }
            var removeItems = new List<T>();
            // Only current members that are also in other are tried, so items of other that were
            // never present are not returned as failures.
            var removeSet = new HashSet<T>(this, Comparer);
            removeSet.IntersectWith(other);
            foreach (var item in removeSet) {
                object removedItem;
                if ( !_internalSet.TryRemove(item, out removedItem) ) {
                    removeItems.Add(item);
                }
            }
            return removeItems;
        }

        /// <summary>
        /// Attempts to modify the <see cref="ISet{T}"/> to contain only elements that are present either in that object or 
        /// in the specified collection, but not both.
        /// </summary>
        /// <remarks>
        /// This is not a non-destructive symmetric difference of sets.  As this implementation wraps a <see cref="ConcurrentDictionary{TKey,TValue}"/>,
        /// it is unable to perform transactional operations that guarantee modifications are not preempted.  Therefore
        /// any items that are not added are returned as an enumerable collection that can be potentially processed.
        /// 
        /// Additionally, it accepts duplicate items in the input collection: any duplicates are ignored.
        /// </remarks>
        /// <param name="other">The collection to compare to the current set.</param>
        public IEnumerable<T> TrySymmetricExceptWith(IEnumerable<T> other) {
            if (other == null) {
                throw new ArgumentNullException("other");
            }

            // Input that is not a set is copied once into a HashSet with this set's comparer, which
            // drops its duplicates and lets it be enumerated twice below.
            var otherCollection = other as ISet<T> ?? new HashSet<T>(other, Comparer);
            if ( otherCollection.Count == 0 ) {
                return Enumerable.Empty<T>();
            }

            var removeItems = new List<T>();
            // The members found in other, under this set's comparer.
            ISet<T> removeSet = new HashSet<T>(this, Comparer);
            removeSet.IntersectWith(otherCollection);
            foreach (var item in removeSet) {
                object removedItem;
                if ( !_internalSet.TryRemove(item, out removedItem) ) {
                    removeItems.Add(item);
                }
            }

            // Where is lazy, so each TryAdd runs only when AddRange enumerates; items already
            // removed above are skipped so they are not added back.
            var addItems = otherCollection
                .Where(i => !removeSet.Contains(i) && !_internalSet.TryAdd(i, null));

            removeItems.AddRange(addItems);
            return removeItems;
        }

        /// <summary>
        /// Determines whether a <see cref="ISet{T}"/> is a subset of the specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns>true if the <see cref="ISet{T}"/> is a subset of other; otherwise, false.</returns>
        public bool IsSubsetOf(IEnumerable<T> other) {
            if (other == null) {
                throw new ArgumentNullException("other");
            }
            // A non-set input is copied into a HashSet with this set's comparer.
            var resultSet = other as ISet<T> ?? new HashSet<T>(other, Comparer);
            return resultSet.IsSupersetOf(_internalSet.Keys);
        }

        /// <summary>
        /// Determines whether a <see cref="ISet{T}"/> is a superset of the specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns>true if the <see cref="ISet{T}"/> is a superset of other; otherwise, false.</returns>
        public bool IsSupersetOf(IEnumerable<T> other) {
            if (other == null) {
                throw new ArgumentNullException("other");
            }
            return !other
                .Any(i => !_internalSet.ContainsKey(i));
        }

        /// <summary>
        /// Determines whether a <see cref="ISet{T}"/> is a proper (strict) superset of the specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns>True if the ISet<T> is a proper superset of other; otherwise, false.</returns>
        public bool IsProperSupersetOf(IEnumerable<T> other) {
            if (other == null) {
                throw new ArgumentNullException("other");
            }
            // Counting distinct items of other with this set's comparer keeps duplicates from
            // inflating the count. For example, other {a, a} against this set {a, b} gives 1 < 2,
            // true.
            var seen = new HashSet<T>(Comparer);
            foreach (var i in other) {
                if (!_internalSet.ContainsKey(i)) {
                    return false;
                }
                seen.Add(i);
            }
            // Every item of other is a member here, so fewer distinct items than Count means at
            // least one member is missing from other.
            return seen.Count < Count;
        }

        /// <summary>
        /// Determines whether a <see cref="ISet{T}"/> is a proper subset of a specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns>true if the <see cref="ISet{T}"/> is a proper subset of other; otherwise, false.</returns>
        public bool IsProperSubsetOf(IEnumerable<T> other) {
            if (other == null) {
                throw new ArgumentNullException("other");
            }
            var resultSet = other as ISet<T> ?? new HashSet<T>(other, Comparer);
            return resultSet.IsProperSupersetOf(_internalSet.Keys);
        }

        /// <summary>
        /// Determines whether the <see cref="ISet{T}"/> object and a specified collection share common elements.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns>true if the <see cref="ISet{T}"/> object and other share at least one common element; otherwise, false.</returns>
        public bool Overlaps(IEnumerable<T> other) {
            if (other == null) {
                throw new ArgumentNullException("other");
            }
            return other.Any(_internalSet.ContainsKey);
        }

        /// <summary>
        /// Determines whether the <see cref="ISet{T}"/> object and the specified collection contain the same elements.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns>true if the <see cref="ISet{T}"/> object is equal to other; otherwise, false.</returns>
        public bool SetEquals(IEnumerable<T> other) {
            if (other == null) {
                throw new ArgumentNullException("other");
            }
            // Duplicates in other are counted once, so {a, a, b} equals the set {a, b}.
            var seen = new HashSet<T>(Comparer);
            foreach (var i in other) {
                if (!_internalSet.ContainsKey(i)) {
                    return false;
                }
                seen.Add(i);
            }
            // Count is read after the loop, so concurrent changes can alter the answer.
            return seen.Count == Count;
        }

        public bool TryAdd(T item) {
            return _internalSet.TryAdd(item, null);
        }

        public void Clear() {
            _internalSet.Clear();
        }

        public bool Contains(T item) {
            return _internalSet.ContainsKey(item);
        }

        public void CopyTo(T[] array, int arrayIndex) {
            _internalSet.Keys.CopyTo(array, arrayIndex);
        }

        public bool TryRemove(T item) {
            object removeValue;
            return _internalSet.TryRemove(item, out removeValue);
        }

        bool ICollection<T>.IsReadOnly {
            get { return false; }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        /// <summary>
        /// ICollection.Add has no return value, so an item already present is ignored silently.
        /// </summary>
        void ICollection<T>.Add(T item) {
            TryAdd(item);
        }
        
        bool ICollection<T>.Remove(T item) {
            return TryRemove(item);
        }

        bool ISet<T>.Add(T item) {
            return TryAdd(item);
        }

        /// <summary>
        /// The explicit ISet members turn any item lost to a concurrent race into an
        /// InvalidOperationException; the changes made before that point stay in place.
        /// </summary>
        void ISet<T>.UnionWith(IEnumerable<T> other) {
            var removedItems = TryUnionWith(other);
            if (removedItems.Any()) {
                throw new InvalidOperationException("Collection was modified with items which couldn't be added or removed.");
            }
        }

        void ISet<T>.IntersectWith(IEnumerable<T> other) {
            var removedItems = TryIntersectWith(other);
            if (removedItems.Any()) {
                throw new InvalidOperationException("Collection was modified with items which couldn't be added or removed.");
            }
        }

        void ISet<T>.ExceptWith(IEnumerable<T> other) {
            var removedItems = TryExceptWith(other);
            if (removedItems.Any()) {
                throw new InvalidOperationException("Collection was modified with items which couldn't be added or removed.");
            }
        }

        void ISet<T>.SymmetricExceptWith(IEnumerable<T> other) {
            var removedItems = TrySymmetricExceptWith(other);
            if (removedItems.Any()) {
                throw new InvalidOperationException("Collection was modified with items which couldn't be added or removed.");
            }
        }
    }
}
