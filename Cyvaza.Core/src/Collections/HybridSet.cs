namespace Cyvaza.Core.Collections
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// Set that holds its items in a ListSet while small and moves them into a HashSet once Count
    /// exceeds ConversionThresholdInternal. It only ever moves from list to hash. Removals never
    /// move it back.
    /// </summary>
    [Serializable]
    [DebuggerTypeProxy(typeof (HybridSetDebugView))]
    [DebuggerDisplay("Count = {Count} ({Implementation})")]
    public class HybridSet<T> : ISet<T>, IReadOnlyCollection<T>
    {
        /// <summary>
        /// Up to 10 items stay in the list backing. The 11th distinct item triggers the move to
        /// hashing.
        /// </summary>
        internal const int ConversionThresholdInternal = 10;

        /// <summary>
        /// This HybridCollection will be backed by either a <see cref="ListSet{T}"/> or a <see cref="HashSet{T}"/> depending
        /// on the number of elements that make up this collection. If the number of elements is less than or equal the value
        /// given by the <see cref="ConversionThreshold"/> property, this collection is backed by a ListSet. If it's greater, it
        /// will be backed by a HashSet. If the initial capacity given in the constructor is less than that or this set has elements added
        /// to cross the threshold defined by ConversionThreshold, the backing collection may change implementations. No notification is given, or events
        /// raised when this happens. This does not introduce changes to the collection's interface members and this fact should be completely transparent to the
        /// caller.
        /// </summary>
        private ISet<T> _implementation;
        
        private IEqualityComparer<T> _equalityComparer;

        public HybridSet()
        {
            this._implementation = new ListSet<T>();
        }

        /// <summary>
        /// A capacity above the threshold starts directly on a HashSet. Otherwise a ListSet is
        /// created with that capacity.
        /// </summary>
        public HybridSet(int capacity)
        {
            this.init(capacity, null);
        }

        public HybridSet(IEnumerable<T> elements)
            : this(elements, EqualityComparer<T>.Default)
        {
        }

        public HybridSet(int capacity, IEqualityComparer<T> equalityComparer)
        {
            if (equalityComparer == null)
            {
                throw new ArgumentNullException("equalityComparer");
            }
            this.init(capacity, equalityComparer);
        }

        /// <summary>
        /// A collection's Count sizes the initial backing, so a large input goes straight to
        /// hashing. A lazy sequence has no known size, so it starts as a one-slot list and converts
        /// during UnionWith if it grows past the threshold.
        /// </summary>
        public HybridSet(IEnumerable<T> elements, IEqualityComparer<T> equalityComparer)
        {
            if (elements == null)
            {
                throw new ArgumentNullException("elements");
            }

            if (equalityComparer == null)
            {
                throw new ArgumentNullException("equalityComparer");
            }

            // Count here counts input items, duplicates included, so ten copies of one value still
            // pick the list backing.
            var collection = elements as ICollection<T>;
            if (collection != null)
            {
                this.init(collection.Count, equalityComparer);
                this.UnionWith(collection);
                return;
            }
            this.init(1, equalityComparer);
            this.UnionWith(elements);
        }

        public int ConversionThreshold
        {
            get { return ConversionThresholdInternal; }
        }

		#region ISet<T> implementation

		public virtual bool IsReadOnly
		{
			get { return this._implementation.IsReadOnly; }
		}

		public int Count
		{
			get { return this._implementation.Count; }
		}

		#endregion

		/// <summary>
		/// Reports which backing is live. It is used by the debugger display and to decide when
		/// conversion is needed.
		/// </summary>
		internal enum ImplementationType
        {
            List,
            Hash
        }

        internal ImplementationType Implementation
        {
            get
            {
                return this._implementation is ListSet<T>
                           ? ImplementationType.List
                           : ImplementationType.Hash;
            }
        }

        #region Index Manipulations

        /// <summary>
        /// Forwards to whichever backing is live. Both backings expose TrimExcess, but
        /// ISet&lt;T&gt; does not, hence the casts.
        /// </summary>
        public void TrimExcess()
        {
            switch (Implementation)
            {
                case ImplementationType.List:
                    {
                        var ls = (ListSet<T>)this._implementation;
                        ls.TrimExcess();
                    }
                    break;
                case ImplementationType.Hash:
                    {
                        var hs = (HashSet<T>)this._implementation;
                        hs.TrimExcess();
                    }
                    break;
                default:
                    // Only reachable if a new ImplementationType is added without a case here.
                    throw new ArgumentOutOfRangeException();
            }
        }

        #endregion

        #region Test Methods

        public bool SetEquals(IEnumerable<T> other)
        {
            return this._implementation.SetEquals(other);
        }

        public bool Overlaps(IEnumerable<T> other)
        {
            return this._implementation.Overlaps(other);
        }

        public bool IsProperSubsetOf(IEnumerable<T> other)
        {
            return this._implementation.IsProperSubsetOf(other);
        }

        public bool IsProperSupersetOf(IEnumerable<T> other)
        {
            return this._implementation.IsProperSupersetOf(other);
        }

        public bool IsSupersetOf(IEnumerable<T> other)
        {
            return this._implementation.IsSupersetOf(other);
        }

        public bool IsSubsetOf(IEnumerable<T> other)
        {
            return this._implementation.IsSubsetOf(other);
        }

        #endregion

        #region Set Manipulation

        /// <summary>
        /// Modifies this set so that it contains only elements that are present either in the current object
        /// or in the specified collection, but not both.
        /// </summary>
        /// <param name="other"> - The set to compare to the current set.</param>
        public virtual void SymmetricExceptWith(IEnumerable<T> other)
        {
            // Symmetric difference can add items, so the size check follows the call. Only the
            // list backing needs checking because a hash backing never changes back.
            this._implementation.SymmetricExceptWith(other);
            if (this.Implementation == ImplementationType.List)
            {
                possiblyChangeImplementation();
            }
        }

        /// <summary>
        /// Subtracts the passed in elements from the current set.
        /// Removes all elements in the specified collection from the current set.
        /// </summary>
        /// <param name="other"> - The collection of items to remove from this set.</param>
        public virtual void ExceptWith(IEnumerable<T> other)
        {
            // Shrinking operations leave the backing as it is. A hash set that drops below the
            // threshold stays a hash set.
            this._implementation.ExceptWith(other);
        }

        /// <summary>
        /// Modifies this set so that it contains only elements that are present in this set and in the specified collection.
        /// </summary>
        /// <param name="other">The collection to intersect with the current ListSet.</param>
        public virtual void IntersectWith(IEnumerable<T> other)
        {
            this._implementation.IntersectWith(other);
        }

        /// <summary>
        /// Modifies this set so that it contains all elements that are present in either
        /// the current object or the specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <exception cref="ArgumentNullException"><paramref name="other"/> is null.</exception>
        public virtual void UnionWith(IEnumerable<T> other)
        {
            // The union runs on the current backing first. The switch to hashing happens
            // afterwards, so one large union is inserted into the list before being copied into a
            // HashSet.
            this._implementation.UnionWith(other);
            if (this.Implementation == ImplementationType.List)
            {
                possiblyChangeImplementation();
            }
        }

        #endregion

        #region Item Insertion

        /// <summary>
        /// Adds the given item into this set.
        /// </summary>
        /// <param name="item"> - The item to add</param>
        /// <returns>True if item was added or false if it already exists.</returns>
        public virtual bool Add(T item)
        {
            // The add result is captured before a possible conversion replaces the backing.
            var itemAdded = this._implementation.Add(item);
            if (Implementation == ImplementationType.List)
            {
                possiblyChangeImplementation();
            }
            return itemAdded;
        }
        #endregion

        #region Item Removal

        /// <summary>
        /// Removes the given item from the set.
        /// </summary>
        /// <param name="item"> - The item to remove from the set.</param>
        /// <returns>True if the item was removed, false if it was not present.</returns>
        public virtual bool Remove(T item)
        {
            return this._implementation.Remove(item);
        }

        #endregion

        #region CopyTo

        /// <summary>
        /// Copies the contents of this collection into the <paramref name="array"/> starting at <paramref name="arrayIndex"/>.
        /// </summary>
        /// <param name="array"> - The copy destination</param>
        /// <param name="arrayIndex">- The index on which to start copying.</param>
        public void CopyTo(T[] array, int arrayIndex)
        {
            this._implementation.CopyTo(array, arrayIndex);
        }

        #endregion

        #region Item Containment

        /// <summary>
        /// Evaluates to true if the item given is found in this set or false
        /// otherwise.
        /// </summary>
        /// <param name="item">The item to find inside the set.</param>
        /// <returns>True if the item is in the set otherwise false.</returns>
        public bool Contains(T item)
        {
            return this._implementation.Contains(item);
        }

        #endregion

        /// <summary>
        /// Explicit ICollection&lt;T&gt;.Add routes through Add so the threshold check is not
        /// bypassed.
        /// </summary>
        void ICollection<T>.Add(T item)
        {
            this.Add(item);
        }

        #region Clear

        /// <summary>
        /// Removes all the elements from this collection.
        /// </summary>
        public virtual void Clear()
        {
            // Clear keeps the current backing. A cleared hash-backed set stays hash-backed.
            this._implementation.Clear();
        }

        #endregion

        #region Enumeration

        public IEnumerator<T> GetEnumerator()
        {
            return this._implementation.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion

        /// <summary>
        /// elementCount of 11 or more selects a HashSet. 0 to 10 selects a ListSet pre-sized to
        /// elementCount.
        /// </summary>
        private void init(int elementCount, IEqualityComparer<T> equalityComparer = null)
        {
            this._equalityComparer = equalityComparer ?? EqualityComparer<T>.Default;
            this._implementation = elementCount >= (ConversionThreshold + 1)
                                        ? new HashSet<T>(this._equalityComparer)
                                        : new ListSet<T>(elementCount, this._equalityComparer);
        }

        /// <summary>
        /// Copies all current items into a new HashSet using the same equality comparer, so
        /// membership rules do not change across the switch. Example: the 11th distinct Add makes
        /// Count 11, which exceeds 10, so the list is replaced.
        /// </summary>
        private void possiblyChangeImplementation()
        {
            if (this.Count > ConversionThreshold && this.Implementation == ImplementationType.List)
            {
                this._implementation = new HashSet<T>(this._implementation, this._equalityComparer);
            }
        }
    }
}
