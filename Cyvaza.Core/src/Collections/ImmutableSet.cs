/*
 * Presents a set as a read-only ISet<T>. Queries, counting, copying and enumeration are passed
 * straight to the wrapped set. Every member that would change the set throws NotSupportedException
 * instead. The public constructors build the wrapped set as a HybridSet through the private
 * constructor.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cyvaza.Core.Collections
{
    public class ImmutableSet<T> : ISet<T> {

        private readonly ISet<T> _basisSet;

        public ImmutableSet(IEnumerable<T> elements) : this(elements, EqualityComparer<T>.Default) { }

        /// <summary>
        /// A null element sequence yields an empty set, and a null comparer falls back to
        /// EqualityComparer&lt;T&gt;.Default.
        /// </summary>
        public ImmutableSet(IEnumerable<T> elements, IEqualityComparer<T> equalityComparer)
            : this( new HybridSet<T>(elements ?? Enumerable.Empty<T>(), equalityComparer ?? EqualityComparer<T>.Default) ) { }
        
        /// <summary>
        /// Only the public constructors call this, so the wrapped set is always a HybridSet created
        /// here.
        /// </summary>
        private ImmutableSet(ISet<T> basisSet) {
            _basisSet = basisSet;
        }

        public IEnumerator<T> GetEnumerator() { return _basisSet.GetEnumerator(); }
        public bool Contains(T item) { return _basisSet.Contains(item); }
        public void CopyTo(T[] array, int arrayIndex) { _basisSet.CopyTo(array, arrayIndex); }

        public int Count { get { return _basisSet.Count; } }
        /// <summary>
        /// Reports true so that callers checking ICollection&lt;T&gt;.IsReadOnly can avoid the
        /// mutators, which all throw.
        /// </summary>
        public bool IsReadOnly { get { return true; } }

        public bool IsSubsetOf(IEnumerable<T> other) { return _basisSet.IsSubsetOf(other); }
        public bool IsSupersetOf(IEnumerable<T> other) { return _basisSet.IsSupersetOf(other); }
        public bool IsProperSupersetOf(IEnumerable<T> other) { return _basisSet.IsProperSupersetOf(other); }
        public bool IsProperSubsetOf(IEnumerable<T> other) { return _basisSet.IsProperSubsetOf(other); }
        public bool Overlaps(IEnumerable<T> other) { return _basisSet.Overlaps(other); }
        public bool SetEquals(IEnumerable<T> other) { return _basisSet.SetEquals(other); }

        /// <summary>
        /// The mutators are explicit interface members, so they can be called only through an
        /// ICollection&lt;T&gt; or ISet&lt;T&gt; reference, and each of them throws.
        /// </summary>
        void ICollection<T>.Add(T item) { throw newImmutableException(); }
        bool ICollection<T>.Remove(T item) { throw newImmutableException(); }

        void ISet<T>.UnionWith(IEnumerable<T> other) { throw newImmutableException(); }
        void ISet<T>.IntersectWith(IEnumerable<T> other) { throw newImmutableException(); }
        void ISet<T>.ExceptWith(IEnumerable<T> other) { throw newImmutableException(); }
        void ISet<T>.SymmetricExceptWith(IEnumerable<T> other) { throw newImmutableException(); }
        bool ISet<T>.Add(T item) { throw newImmutableException(); }

        void ICollection<T>.Clear() { throw newImmutableException(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>
        /// The message is built from GetType(), so a subclass names its own runtime type.
        /// </summary>
        private System.Exception newImmutableException() {
            return new System.NotSupportedException(GetType() + " instance is immutable.");
        }
        
    }
}
