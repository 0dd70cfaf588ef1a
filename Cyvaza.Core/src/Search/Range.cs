/*
 * An interval over a comparable T with a single IsInclusive flag that applies to both bounds at
 * once; Contains tests membership, and equality compares both bounds and the flag.
 */
namespace Cyvaza.Core.Search {
    using System;

    public class Range<T> : IEquatable<Range<T>> 
        where T : IComparable<T>, IEquatable<T> {

        public Range(T lowerBound, T upperBound, bool isInclusive = true) {
            // Null bounds are refused only for reference types. Bound order is not checked: with
            // lower above upper, Contains is true only for a value equal to a bound of an
            // inclusive range.
            if (!typeof(T).IsValueType) {
                if (lowerBound == null) {
                    throw new ArgumentNullException("lowerBound");
                }

                if (upperBound == null) {
                    throw new ArgumentNullException("upperBound");
                }

            }

            this.LowerBound = lowerBound;
            this.UpperBound = upperBound;
            this.IsInclusive = isInclusive;
        }

        public T LowerBound { get; private set; }

        public T UpperBound { get; private set; }

        public bool Contains(T value) {
            return this.contains(value, this.IsInclusive);
        }

        /// <summary>
        /// Example with bounds 1 and 5: 1 and 5 are inside only when inclusive, 3 is inside either
        /// way, and 0 and 6 never are.
        /// </summary>
        private bool contains(T value, bool isInclusive) {
            if (isInclusive) {
                if (value.CompareTo(this.LowerBound) == 0 
                    || value.CompareTo(this.UpperBound) == 0) {
                        return true;
                }
            }

            if (value.CompareTo(this.LowerBound) > 0 && value.CompareTo(this.UpperBound) < 0) {
                return true;
            }

            return false;
        }

        public bool Equals(Range<T> other) {
            if (Object.ReferenceEquals(other, null)) {
                return false;
            }

            if (Object.ReferenceEquals(this, other)) {
                return true;
            }

            // Bounds are compared with T.Equals rather than CompareTo, so a T whose two notions of
            // equality disagree is judged by Equals here.
            if (this.LowerBound.Equals(other.LowerBound) && this.UpperBound.Equals(other.UpperBound) && this.IsInclusive == other.IsInclusive) {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj) {
            // An object that is not a Range<T> becomes null under as and compares unequal.
            return this.Equals(obj as Range<T>);
        }

        public override int GetHashCode() {
            // Multiplying the upper bound's hash breaks the symmetry of XOR, so ranges with
            // swapped bounds usually hash differently; the product wraps on overflow in C#'s
            // default unchecked context.
            return this.LowerBound.GetHashCode() ^ (this.UpperBound.GetHashCode() * 397) ^ this.IsInclusive.GetHashCode();
        }

        /// <summary>
        /// One flag covers both ends, so a half-open range cannot be expressed.
        /// </summary>
        public bool IsInclusive { get; private set; }
    }
}
