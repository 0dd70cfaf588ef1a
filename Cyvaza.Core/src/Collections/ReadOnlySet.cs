using System;
using System.Collections;
using System.Collections.Generic;

namespace Cyvaza.Core.Collections
{
    /// <summary>
    /// Read-only view over a set: queries go to the wrapped set, so later changes to it show through.
    /// </summary>
    public class ReadOnlySet<T> : IReadOnlySet<T>
    {
        private readonly ISet<T> _set;

        public ReadOnlySet(ISet<T> set)
        {
            if (set == null) throw new ArgumentNullException("set");
            _set = set;
        }

        public int Count { get { return _set.Count; } }
        public bool Contains(T item) { return _set.Contains(item); }
        public bool IsSubsetOf(IEnumerable<T> other) { return _set.IsSubsetOf(other); }
        public bool IsSupersetOf(IEnumerable<T> other) { return _set.IsSupersetOf(other); }
        public bool IsProperSupersetOf(IEnumerable<T> other) { return _set.IsProperSupersetOf(other); }
        public bool IsProperSubsetOf(IEnumerable<T> other) { return _set.IsProperSubsetOf(other); }
        public bool Overlaps(IEnumerable<T> other) { return _set.Overlaps(other); }
        public bool SetEquals(IEnumerable<T> other) { return _set.SetEquals(other); }
        public IEnumerator<T> GetEnumerator() { return _set.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
