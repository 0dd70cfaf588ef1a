/*
 * Provides two immutable generic holders for two values with value equality. Two instances are
 * equal when the other object is the same closed generic type and both members match under the
 * default equality comparers. Pair exposes its first value through a GetFirst method, while
 * ReadOnlyPair uses a First property. Both hide their fields from debugger views and mark their
 * members so the debugger steps over them.
 */
using System;

namespace AntiDebugging
{
    internal sealed class Pair<TFirst, TSecond>
    {
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TFirst first;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TSecond second;

        [global::System.Diagnostics.DebuggerHidden]
        public Pair(TFirst first, TSecond second)
        {
            this.first = first;
            this.second = second;
        }

        /// <summary>
        /// Read access to the first value goes through this method instead of a property.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        public TFirst GetFirst()
        {
            return this.first;
        }

        public TSecond Second
        {
            get
            {
                return this.second;
            }
        }

        [global::System.Diagnostics.DebuggerHidden]
        public override bool Equals(object value)
        {
            // A null, an unrelated type, or a Pair with other type arguments fails this cast and
            // yields false. Otherwise both members must match, and two nulls count as equal.
            global::AntiDebugging.Pair<TFirst, TSecond> other = value as global::AntiDebugging.Pair<TFirst, TSecond>;
            bool result;
            if (other != null)
            {
                if (global::System.Collections.Generic.EqualityComparer<TFirst>.Default.Equals(this.first, other.first))
                {
                    result = global::System.Collections.Generic.EqualityComparer<TSecond>.Default.Equals(this.second, other.second);
                    return result;
                }
            }
            result = false;
            return result;
        }

        [global::System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            // Starts from a fixed seed, adds the first member's hash, multiplies, then adds the
            // second member's hash. The default comparer hashes null to 0, so pairs that Equals
            // treats as equal get equal hashes.
            return ((unchecked(-2088254445 * -1521134295) + global::System.Collections.Generic.EqualityComparer<TFirst>.Default.GetHashCode(this.first)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<TSecond>.Default.GetHashCode(this.second));
        }

        [global::System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            global::System.IFormatProvider iformatProvider = null;
            // Fills the two values into a pattern taken from a string resource. A null member
            // becomes a null argument, which string.Format writes as empty text.
            string format = StringResources.GetString(341);
            object[] array = new object[2];
            array[0] = this.first != null ? this.first.ToString() : null;
            array[1] = this.second != null ? this.second.ToString() : null;
            return string.Format(iformatProvider, format, array);
        }
    }
    /// <summary>
    /// Same equality and formatting contract as Pair, but with its own hash seed, its own format
    /// resource, and a First property.
    /// </summary>
    internal sealed class ReadOnlyPair<TFirst, TSecond>
    {
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TFirst first;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TSecond second;

        [global::System.Diagnostics.DebuggerHidden]
        public ReadOnlyPair(TFirst first, TSecond second)
        {
            this.first = first;
            this.second = second;
        }

        public TFirst First
        {
            get
            {
                return this.first;
            }
        }

        public TSecond Second
        {
            get
            {
                return this.second;
            }
        }

        [global::System.Diagnostics.DebuggerHidden]
        public override bool Equals(object value)
        {
            // Only another ReadOnlyPair with the same type arguments can compare equal; a Pair
            // holding the same values does not.
            global::AntiDebugging.ReadOnlyPair<TFirst, TSecond> other = value as global::AntiDebugging.ReadOnlyPair<TFirst, TSecond>;
            bool result;
            if (other != null)
            {
                if (global::System.Collections.Generic.EqualityComparer<TFirst>.Default.Equals(this.first, other.first))
                {
                    result = global::System.Collections.Generic.EqualityComparer<TSecond>.Default.Equals(this.second, other.second);
                    return result;
                }
            }
            result = false;
            return result;
        }

        [global::System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            // Uses the same mixing as Pair, but with a different seed.
            return ((unchecked(-278839120 * -1521134295) + global::System.Collections.Generic.EqualityComparer<TFirst>.Default.GetHashCode(this.first)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<TSecond>.Default.GetHashCode(this.second));
        }

        [global::System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            global::System.IFormatProvider iformatProvider = null;
            // A null member is printed as empty text, as in Pair.
            string format = StringResources.GetString(438);
            object[] array = new object[2];
            array[0] = this.first != null ? this.first.ToString() : null;
            array[1] = this.second != null ? this.second.ToString() : null;
            return string.Format(iformatProvider, format, array);
        }
    }
}
