/*
 * Supplies a shared, always-empty, read-only set that satisfies both the Iesi.Collections set
 * interfaces and System.Collections.Generic.ISet<T>, plus ICloneable. Queries answer as for the
 * empty set: Contains and Overlaps are false, Count is 0, and subset and equality tests depend
 * only on whether the other sequence has elements. Set-algebra methods that return a set hand back
 * either their argument or the shared Value, while every mutating member throws
 * NotSupportedException. The private constructor leaves Value as the only instance for each T.
 */
using System;
using Iesi.Collections.Generic;
using Iesi.Collections;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cyvaza.Core.Collections
{
    [Serializable]
    public class EmptySet<T> :
            Iesi.Collections.Generic.ISet<T>,
            System.Collections.Generic.ISet<T>,
            ISet,
            ICloneable
    {        
        private EmptySet()
        {
        }

        #region ISet Members

        public ISet Union(ISet a)
        {
            // The union of the empty set with a is a itself, so the argument is returned without
            // copying; a caller mutating the result mutates a.
            return a;
        }

        public ISet Intersect(ISet a)
        {
            // Intersecting with or subtracting from the empty set is empty, so the shared instance
            // is returned for any a, null included.
            return Value;
        }

        public ISet Minus(ISet a)
        {
            return Value;
        }

        public ISet ExclusiveOr(ISet a)
        {
            // The symmetric difference of the empty set and a equals a, so a is returned as given.
            return a;
        }

        public bool Contains(object o)
        {
            return false;
        }

        /// <summary>
        /// True only when c is empty, as an empty set contains every element of an empty collection.
        /// </summary>
        public bool ContainsAll(System.Collections.ICollection c)
        {
            return c.Count == 0;
        }

        public bool Add(object o)
        {
            throw new NotSupportedException("Set is read-only");
        }

        public bool AddAll(System.Collections.ICollection c)
        {
            throw new NotSupportedException("Set is read-only");
        }

        public bool Remove(object o)
        {
            throw new NotSupportedException("Set is read-only");
        }

        public bool RemoveAll(System.Collections.ICollection c)
        {
            throw new NotSupportedException("Set is read-only");
        }

        public bool RetainAll(System.Collections.ICollection c)
        {
            throw new NotSupportedException("Set is read-only");
        }

        /// <summary>
        /// Copies nothing, so array and index are not examined.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            // Nothing to do
        }

        object System.Collections.ICollection.SyncRoot
        {
            get { return this; }
        }

        bool System.Collections.ICollection.IsSynchronized
        {
            get { return false; }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Gets an enumerator for this set.
        /// </summary>
        /// <returns>
        /// An enumerator for this object.
        /// </returns>
        public IEnumerator<T> GetEnumerator()
        {
            // An iterator with no yield return; MoveNext on the result returns false at once.
            yield break;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region ISet<T> Members

        public Iesi.Collections.Generic.ISet<T> Union(
                Iesi.Collections.Generic.ISet<T> a)
        {
            // As in the non-generic overload, the empty set is the union identity, so the caller's
            // set comes back.
            return a;
        }

        public Iesi.Collections.Generic.ISet<T> Intersect(
                Iesi.Collections.Generic.ISet<T> a)
        {
            // Both Intersect and Minus give the empty set, represented by the shared Value.
            return Value;
        }

        public Iesi.Collections.Generic.ISet<T> Minus(
                Iesi.Collections.Generic.ISet<T> a)
        {
            return Value;
        }

        public Iesi.Collections.Generic.ISet<T> ExclusiveOr(
                Iesi.Collections.Generic.ISet<T> a)
        {
            return a;
        }

        /// <summary>
        /// True only when c is empty.
        /// </summary>
        public bool ContainsAll(
                System.Collections.Generic.ICollection<T> c)
        {
            return c.Count == 0;
        }

        /// <summary>
        /// Explicit ICollection&lt;T&gt;.Add is needed because the public Add(T) below returns bool
        /// for the set interfaces; both throw.
        /// </summary>
        void System.Collections.Generic.ICollection<T>.Add(T item)
        {
            throw new NotSupportedException("Collection is read-only");
        }

        public bool RemoveAll(System.Collections.Generic.ICollection<T> c)
        {
            throw new NotSupportedException("Collection is read-only");
        }

        public bool AddAll(System.Collections.Generic.ICollection<T> c)
        {
            throw new NotSupportedException("Collection is read-only");
        }

        public bool RetainAll(System.Collections.Generic.ICollection<T> c)
        {
            throw new NotSupportedException("Collection is read-only");
        }

        #endregion

        #region IEmptySet Members

        public bool IsEmpty
        {
            get { return true; }
        }

        #endregion

        #region ISet<T> Members

        public void UnionWith(IEnumerable<T> other)
        {
            throw new NotSupportedException("Set is read-only");
        }

        public void IntersectWith(IEnumerable<T> other)
        {
            throw new NotSupportedException("Set is read-only");
        }

        public void ExceptWith(IEnumerable<T> other)
        {
            throw new NotSupportedException("Set is read-only");
        }

        public void SymmetricExceptWith(IEnumerable<T> other)
        {
            throw new NotSupportedException("Set is read-only");
        }

        public bool IsSubsetOf(IEnumerable<T> other)
        {
            if (other == null)
                throw new ArgumentNullException("other");
            // Every set has the empty set as a subset, so any non-null other answers true, even an
            // empty one.
            return true;
        }

        /// <summary>
        /// True only when other is empty, as an empty set is a superset of another empty set.
        /// </summary>
        public bool IsSupersetOf(IEnumerable<T> other)
        {
            if (other == null)
                throw new ArgumentNullException("other");
            return !other.Any();
        }

        public bool IsProperSupersetOf(IEnumerable<T> other)
        {
            if (other == null)
                throw new ArgumentNullException("other");
            // A proper superset needs an element missing from other, which the empty set never
            // has.
            return false;
        }

        /// <summary>
        /// True only when other has an element; an empty set is not a proper subset of another
        /// empty set.
        /// </summary>
        public bool IsProperSubsetOf(IEnumerable<T> other)
        {
            if (other == null)
                throw new ArgumentNullException("other");
            return other.Any();
        }

        public bool Overlaps(IEnumerable<T> other)
        {
            if (other == null)
                throw new ArgumentNullException("other");
            // No element can be shared with an empty set.
            return false;
        }

        public bool SetEquals(IEnumerable<T> other)
        {
            if (other == null)
                throw new ArgumentNullException("other");
            // Equal only to another empty sequence; Any stops after the first element, so a long
            // or lazy sequence is read no further.
            return !other.Any();
        }

        #endregion

        #region ICollection<T> Members

        public bool Add(T item)
        {
            throw new NotSupportedException("Set is read-only");
        }

        public void Clear()
        {
            throw new NotSupportedException("Set is read-only");
        }

        public bool Contains(T item)
        {
            return false;
        }

        /// <summary>
        /// Nothing to copy; the array is left unchanged whatever arrayIndex is.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            // Nothing to do
        }

        public bool Remove(T item)
        {
            throw new NotSupportedException("Set is read-only");
        }

        public int Count
        {
            get { return 0; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // Cloning hands back the shared instance instead of a copy; with no state and no
            // mutators, the two would be indistinguishable.
            return Value;
        }
        #endregion
        
        /// <summary>
        /// The only instance for each T; Clone, Intersect and Minus all return it.
        /// </summary>
        public static readonly EmptySet<T> Value =
            new EmptySet<T>();
    }
}
