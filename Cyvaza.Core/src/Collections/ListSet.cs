/*
 * Keeps a List<T> of unique items and exposes it both as a set and as a list. When T is
 * comparable, the list is kept sorted: init builds a comparer that returns 0 for items the
 * equality comparer calls equal, and insertions go through sortedInsert, so Contains and IndexOf
 * can binary-search. Otherwise items keep insertion order and lookups scan with the equality
 * comparer. Most set operations are built on Contains, Remove and setAdd, so they follow whichever
 * mode the type selected. ListPositionComparer wraps a non-generic ListPositionComparer and can
 * pass each item through a selector before comparing.
 */
namespace Cyvaza.Core.Collections
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    using Cyvaza.Core.Extensions;

    [Serializable]
    public class ListSet<T> : ISet<T>, IList<T>, ICollection<T>, IEnumerable<T>, IEnumerable
    {
        #region Private and Internal fields

        /// <summary>
        /// Computed once per closed type T in the static constructor, so every ListSet&lt;T&gt; of
        /// the same T uses the same mode.
        /// </summary>
        private static readonly bool _isSortable;
        private readonly List<T> _list;
		/// <summary>
		/// Set only by init and only for sortable T; it stays null otherwise, and the linear code
		/// paths never read it.
		/// </summary>
		private IComparer<T> _comparer;
        private readonly IEqualityComparer<T> _equalityComparer = EqualityComparer<T>.Default;

		#endregion

        static ListSet()
        {
            _isSortable = typeof(T).IsA<IComparable<T>>();
        }

        #region Constructors

        public ListSet()
            : this(10)
        {
        }

        public ListSet(int capacity)
            : this(capacity, EqualityComparer<T>.Default)
        {

        }

        public ListSet(IEnumerable<T> elements)
        {
            if (elements == null)
            {
                throw new ArgumentNullException("elements");
            }

            // Distinct keeps the first occurrence of each item in input order; a sortable T is then
            // sorted, as the binary-search lookups need.
            this._list = elements.Distinct(this._equalityComparer)
                                 .ToList();
            // init must run before Sort so that _comparer is already set when the list is ordered.
            this.init();
            if (IsSortable) this._list.Sort(this._comparer);
        }

        public ListSet(int capacity, IEqualityComparer<T> equalityComparer)
        {
            if (equalityComparer == null)
            {
                throw new ArgumentNullException("equalityComparer");
            }

            this._list = new List<T>(capacity);
            this._equalityComparer = equalityComparer;
            // The equality comparer is assigned before init, because the comparer that init builds
            // reads _equalityComparer.
            this.init();
        }

        #endregion

        #region ISet<T> Properties

        public int Count
        {
            get { return this._list.Count; }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }
		#endregion

        #region IList<T> Properties

        public T this[int index]
        {
            get
            {
                return this._list[index];
            }
            set
            {
                // Writing by index is refused because it could break uniqueness or the sort order.
                throw new NotSupportedException();
            }
        }

	    protected static bool IsSortable
	    {
		    get { return _isSortable; }
	    }
        #endregion

        #region ISet<T> Set Manipulation

        public void UnionWith(IEnumerable<T> other)
        {
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}
            if (IsSortable)
            {
                foreach (var i in other)
                {
                    // sortedInsert skips an item its binary search already finds, so duplicates in
                    // other and items already present are ignored.
                    this.sortedInsert(i);
                }
            }
            else
            {
                // The where clause is evaluated lazily per item against the growing list, so
                // duplicates inside other are also skipped; Contains uses the equality comparer.
                foreach (var i in from i in other
                                  where !this.Contains(i)
                                  select i)
                {
                    this._list.Add(i);
                }
            }
        }

        public void IntersectWith(IEnumerable<T> other)
        {
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}
            var commonItems = new List<T>();
            foreach (var i in other.Where(i => Contains(i)))
            {
                // only the common items are added
                if (IsSortable)
                {
                    // commonItems is kept sorted with the same comparer, so the rebuilt list stays
                    // ordered for binary search.
                    var index = commonItems.BinarySearch(i, this._comparer);
                    if (index < 0)
                    {
                        commonItems.Insert(~index, i);
                    }
                }
                else if (!commonItems.Contains(i, this._equalityComparer))
                {
                    commonItems.Add(i);
                }
            }
            // The list is cleared only after other has been fully read.
            this._list.Clear();
            this._list.AddRange(commonItems);
        }

        public void ExceptWith(IEnumerable<T> other)
        {
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}
            foreach (var i in other)
            {
                // Remove matches with the equality comparer. Uniqueness means there is at most one
                // match.
                this.Remove(i);
            }
        }

        public void SymmetricExceptWith(IEnumerable<T> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            var tmpVector = new List<T>();
            // Distinct stops an item that appears twice in other from being added on its first
            // occurrence and removed again on its second.
            foreach (var i in other.Distinct(this._equalityComparer))
            {
                if (this.Contains(i))
                {
                    this.Remove(i);
                }
                else
                {
                    this.setAdd(i);
                }
            }
            this._list.AddRange(tmpVector);
        }

        /// <summary>
        /// Determines whether a ListSet object is a subset of the specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns></returns>
        public bool IsSubsetOf(IEnumerable<T> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            // Works on a copy. Each item of other strikes its matches from the copy, and the set
            // is a subset once nothing is left. Example: {1,2} against [2,3,1] leaves {1}, then
            // {1}, then {} and returns true.
            var remaining = this._list.ToList();
            foreach (var i in other)
            {
                remaining.RemoveAll(c => this._equalityComparer.Equals(i, c));
                if (remaining.Count == 0)
                {
                    return true;
                }
            }
            // Reached when other runs out first. An empty set returns true here even when other is
            // empty.
            return !remaining.Any();
        }

        public bool IsSupersetOf(IEnumerable<T> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            return other.All(Contains);
        }

        public bool IsProperSupersetOf(IEnumerable<T> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            // other is materialised once, without duplicates, so it can be both tested and counted.
            var otherList = other.Distinct(this._equalityComparer).ToList();
            // Example: {1,2,3} against [1,1,2]: otherList is {1,2}, every item is contained, and 3
            // > 2, so the result is true.
            return this.IsSupersetOf(otherList) && (this._list.Count > otherList.Count);
        }

        public bool IsProperSubsetOf(IEnumerable<T> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            var otherList = other.Distinct(this._equalityComparer).ToList();
            // Distinct is needed for the count comparison. Example: {1} against [1,1] gives
            // otherList {1}, and 1 < 1 fails, so the result is false.
            return this.IsSubsetOf(otherList) && (this._list.Count < otherList.Count);
        }

        public bool Overlaps(IEnumerable<T> other)
        {
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}
			return other.Any(i => this.Contains(i));
        }

        public bool SetEquals(IEnumerable<T> other)
        {
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}
            // Example: {1,2} against [1,1,2]: the distinct items 1 and 2 each remove one entry,
            // the copy ends empty, and the result is true. If any distinct item matches nothing,
            // the result is false at once.
            List<T> copy = this._list.ToList();
            // Each distinct item of other must remove one remaining copy.
            if (other.Distinct(this._equalityComparer).Any(i => copy.RemoveAll(c => this._equalityComparer.Equals(i, c)) == 0))
            {
                return false;
            }
            return copy.Count == 0;
        }
        #endregion

        #region ICollection<T> Item Manipulation

        public bool Add(T item)
        {
            // Checking Contains first is what makes Add return false for duplicates, even though
            // sortedInsert would also skip them.
            if (this.Contains(item))
            {
                return false;
            }
            this.setAdd(item);
            return true;
        }

        public void Clear()
        {
            this._list.Clear();
        }
        #endregion

        #region IList<T> and ICollection<T> Containment and CopyTo methods

        public bool Contains(T item)
        {
            var result = false;
            if (IsSortable)
            {
                // This binary search is only correct because the list is kept sorted by the same
                // _comparer.
                var index = this._list.BinarySearch((item), this._comparer);
                result = index >= 0;
            }
            else
            {
                result = this._list.Contains(item, this._equalityComparer);
            }

            return result;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            this._list.CopyTo(array, arrayIndex);
        }
        #endregion

        #region IList<T> Item Insertion and Manipulation

        public void TrimExcess()
        {
            this._list.TrimExcess();
        }

        public bool Remove(T item)
        {
            // RemoveAll keeps the order of the other items, so a sorted list stays sorted.
            return this._list.RemoveAll(i => this._equalityComparer.Equals(item, i)) > 0;
        }

        public int IndexOf(T item)
        {
            if (!IsSortable)
            {
                return this._list.FindIndex(i => this._equalityComparer.Equals(item, i));
            }
            else
            {
                // A negative BinarySearch result encodes an insertion point. Clamping it to -1
                // gives the usual IList result for a missing item.
                return System.Math.Max(-1, this._list.BinarySearch(item, this._comparer));
            }
        }

        #endregion

        #region IList<T> Item Modification

        public void Insert(int index, T item)
        {
            if (IsSortable)
            {
                // A sorted list decides each item's position itself, so positional insertion is
                // refused.
                var message = "{0} doesn't support inserting since {1} is sortable".ToFormat(GetType(), typeof(T));
                throw new NotSupportedException(message);
            }
            else
            {
                var foundIndex = this.IndexOf(item);
                if (foundIndex >= 0)
                {
                    // Moves an existing item instead of duplicating it. Example: [a,b,c] with
                    // Insert(3, a): a is found at 0, index becomes 2 to make up for the removal,
                    // and the result is [b,c,a].
                    if (index > foundIndex)
                    {
                        index--;
                    }
                    this.Remove(item);
                }
                this._list.Insert(index, item);
            }
        }

        public void RemoveAt(int index)
        {
            this._list.RemoveAt(index);
        }

        #endregion
		
		void ICollection<T>.Add(T item)
        {
            this.Add(item);
        }

        #region IEnumerable<T> members
        public IEnumerator<T> GetEnumerator()
        {
            return this._list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

		#endregion

		private void init()
        {
            if (IsSortable)
            {
                // Returning 0 whenever the equality comparer says the items are equal makes binary
                // search report them as found. Otherwise the order of Comparer<T>.Default is used.
                this._comparer = new DelegateComparer<T>(
                    (l, r) => this._equalityComparer.Equals(l, r) ? 0 : Comparer<T>.Default.Compare(l, r)
                 );
            }
        }

        private void setAdd(T item)
        {
            if (IsSortable)
            {
                this.sortedInsert(item);
            }
            else
            {
                this._list.Add(item);
            }
        }

        private void sortedInsert(T item)
        {
            // A non-negative result means an equal item exists and nothing is inserted. A negative
            // result is the bitwise complement of the insertion point.
            var index = this._list.BinarySearch(item, this._comparer);
            if (index < 0)
            {
                index = ~index;
                this._list.Insert(index, item);
            }
        }
    }

    public class ListPositionComparer<T> : ListPositionComparer, IComparer<T>
    {
        private readonly Func<T, object> _selector;

        public ListPositionComparer(IList list, Func<T, object> selector = null)
            : base(list, null)
        {
            this._selector = selector;
        }

        #region Implementation of IComparer<T>

        public new int Compare(T x, T y)
        {
            return base.Compare(x, y);
        }

        protected override object Select(object source)
        {
            // Without a selector, items are handed to the base comparison unchanged. With one,
            // each item is cast to T and projected first.
            return this._selector == null ? source : this._selector((T)source);
        }

        #endregion
    }
}
