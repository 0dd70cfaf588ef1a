/*
 * Declares a read-only set contract: a counted, enumerable collection with membership lookup and
 * subset, superset, overlap and equality tests against other sequences.
 */
using System.Collections.Generic;

namespace Cyvaza.Core.Collections
{
    public interface IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
        bool IsSubsetOf(IEnumerable<T> other);
        bool IsSupersetOf(IEnumerable<T> other);
        bool IsProperSupersetOf(IEnumerable<T> other);
        bool IsProperSubsetOf(IEnumerable<T> other);
        bool Overlaps(IEnumerable<T> other);
        bool SetEquals(IEnumerable<T> other);
    }
}
