/*
 * Generates random passwords from selectable character classes and compares secrets without
 * stopping at the first differing character. GeneratePassword builds a candidate list from the
 * CharacterClass flags and draws each character with a cryptographic random number, returning a
 * read-only SecureString. Every IsMatch overload reduces its inputs to two raw byte buffers of
 * equal length and passes them to isMatch. SecureStrings are copied into unmanaged memory that is
 * zeroed and freed afterwards, byte arrays are widened into pinned char arrays, and char arrays
 * are fixed in place. PinnedArray keeps a managed array at one address until it is disposed or
 * finalized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace Cyvaza.Core.Security
{
    public static class Passwords
    {
        /// <summary>
        /// One generator shared by every call; GeneratePassword reads four bytes from it for each
        /// character.
        /// </summary>
        static readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();
        /// <summary>
        /// Character pools filled once by the static constructor and merged on demand by
        /// buildCandidateSet.
        /// </summary>
        static readonly char[] _upper, _lower, _digit, _space, _underscore, _dash, _punctuation, _special, _brackets, _high;

        static Passwords()
        {
            _space = new[] { ' ' };
            _underscore = new[] { '_' };
            _dash = new[] { '-' };
            _punctuation = new[] { '.', '!', ',', '?', ';', ':', '\'', '"' };
            _special = new[] { '$', '%', '@', '&', '*', '~', '=', '+', '/', '\\' };
            _brackets = new[] { '{', '}', '[', ']', '(', ')' };

            // Contiguous code ranges: 65-90 yields 'A' through 'Z', 97-122 yields 'a' through 'z',
            // and 48-57 yields '0' through '9'.
            _upper = Enumerable.Range(65, 26).Select(i => (char)i).ToArray();
            _lower = Enumerable.Range(97, 26).Select(i => (char)i).ToArray();
            _digit = Enumerable.Range(48, 10).Select(i => (char)i).ToArray();
            // Codes 161 through 255 with 173 left out, so this pool holds 94 characters.
            _high = Enumerable.Range(161, 95).Where(i => i != 173).Select(i => (char)i).ToArray();
        }

        /// <summary>
        /// Each flag selects one pool, and no two pools share a character, so Default gives 62
        /// candidates and All gives 183.
        /// </summary>
        [Flags]
        public enum CharacterClass
        {
            None = 0, UpperCase = 0x1, LowerCase = 0x2, Digits = 0x4, Space = 0x8, Underscore = 0x10,
            Dash = 0x20, Punctuation = 0x40, Special = 0x80, Brackets = 0x100, High = 0x200, Default = UpperCase | LowerCase | Digits,
            All = UpperCase | LowerCase | Digits | Space | Underscore | Dash | Punctuation | Special | Brackets | High
        }

        public static SecureString GeneratePassword(int length = 15, CharacterClass characters = CharacterClass.Default)
        {
            if (length <= 0)
                throw new ArgumentOutOfRangeException("length", "Parameter must be greater than zero.");
            // Only bits inside All count. None, or a value whose bits all lie outside All, throws,
            // while stray bits next to valid ones are ignored.
            if ((characters & CharacterClass.All) == CharacterClass.None)
                throw new ArgumentOutOfRangeException("characters");

            var generationSet = buildCandidateSet(characters);

            var passwordValue = new SecureString();

            var randomBytes = new byte[4];
            for (int i = 0; i < length; i++)
            {
                _rng.GetBytes(randomBytes);

                // Each character takes a fresh 32-bit value reduced modulo the pool size. With the
                // Default pool of 62, a draw of 1000 gives 1000 % 62 = 8, so list element 8 is
                // appended.
                var random = BitConverter.ToUInt32(randomBytes, 0);
                var index = random % generationSet.Count;

                passwordValue.AppendChar(generationSet[(int)index]);
            }
            // Read-only so callers cannot append to or change the generated value.
            passwordValue.MakeReadOnly();
            return passwordValue;
        }

        /// <summary>
        /// Two nulls, one null, or lengths that differ in characters all return false before any
        /// unmanaged copy is made.
        /// </summary>
        public static unsafe bool IsMatch(SecureString secret, SecureString candidate)
        {
            if (secret == null || candidate == null) return false;
            if (secret.Length != candidate.Length) return false;
            IntPtr secretPtr = IntPtr.Zero;
            IntPtr candidatePtr = IntPtr.Zero;

            try
            {
                secretPtr = Marshal.SecureStringToCoTaskMemUnicode(secret);
                candidatePtr = Marshal.SecureStringToCoTaskMemUnicode(candidate);
                // The Unicode copies hold every character as it is, two bytes each, so a 5-character
                // secret compares 10 bytes.
                return isMatch((byte*)secretPtr.ToPointer(), (byte*)candidatePtr.ToPointer(), secret.Length * 2);
            }
            finally
            {
                // Runs even if the comparison or the second copy throws, wiping the plaintext
                // copies before freeing them.
                Marshal.ZeroFreeCoTaskMemUnicode(secretPtr);
                Marshal.ZeroFreeCoTaskMemUnicode(candidatePtr);
            }
        }

        /// <summary>
        /// This implementation is not nearly as strong as the SecureString implementation as it leaves the clear text password strings in memory
        /// for arbitrary lengths of time.  If you can use SecureString based methods, please do.
        /// </summary>
        public static bool IsMatch(byte[] secret, byte[] candidate)
        {
            // Each byte is widened to one char, so byte 0x41 becomes 'A'. A null array throws from
            // bytes.Length instead of returning false. The using blocks release the pins through
            // IDisposable.
            using (PinnedArray<char> secretChars = createPinnedCharsFromBytes(secret))
            using (PinnedArray<char> candidateChars = createPinnedCharsFromBytes(candidate))
            {
                // The implicit PinnedArray-to-char[] conversion routes this call to the char[]
                // overload, passing the pinned arrays themselves rather than copies.
                return IsMatch(secretChars, candidateChars);
            }
        }

        /// <summary>
        /// This implementation is not nearly as strong as the SecureString implementation as it leaves the clear text password strings in memory
        /// for arbitrary lengths of time.  If you can use SecureString based methods, please do.
        /// </summary>
        public static unsafe bool IsMatch(char[] secret, char[] candidate)
        {
            if (secret == null || candidate == null) return false;
            if (secret.Length != candidate.Length) return false;

            // fixed keeps both arrays from moving while raw pointers into them are read. The byte
            // count is twice the char count because each char is two bytes.
            fixed (char* secPtr = secret)
            fixed (char* candPtr = candidate)
            {
                return isMatch((byte*)secPtr, (byte*)candPtr, secret.Length * 2);
            }
        }

        /// <summary>
        /// Overwrites every element in place with its default value, for example '\0' for chars. A
        /// null array throws.
        /// </summary>
        public static void ZeroMemory<T>(T[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = default(T);
            }
        }

        static PinnedArray<char> createPinnedCharsFromBytes(byte[] bytes)
        {
            var value = new PinnedArray<char>(bytes.Length);
            for (int i = 0; i < bytes.Length; i++)
            {
                value[i] = (char)bytes[i];
            }
            return value;
        }

        /// <summary>
        /// Visits all length bytes whatever it finds and only clears the flag on a mismatch, so the
        /// loop count does not depend on where the first difference lies. Callers must pass two
        /// buffers that are each at least length bytes long.
        /// </summary>
        static unsafe bool isMatch(byte* secret, byte* candidate, int length)
        {
            var result = true;
            for (int i = 0; i < length; i++)
            {
                var secretChar = secret[i];
                var candidateChar = candidate[i];
                if (secretChar != candidateChar) result = false;
            }
            return result;
        }

        /// <summary>
        /// The HashSet merges the chosen pools, and ToList turns them into an indexable list for
        /// GeneratePassword's modulo lookup.
        /// </summary>
        static IReadOnlyList<char> buildCandidateSet(CharacterClass characters)
        {
            var set = new HashSet<char>();

            if (characters.HasFlag(CharacterClass.UpperCase)) set.UnionWith(_upper);
            if (characters.HasFlag(CharacterClass.LowerCase)) set.UnionWith(_lower);
            if (characters.HasFlag(CharacterClass.Digits)) set.UnionWith(_digit);
            if (characters.HasFlag(CharacterClass.Space)) set.UnionWith(_space);
            if (characters.HasFlag(CharacterClass.Underscore)) set.UnionWith(_underscore);
            if (characters.HasFlag(CharacterClass.Dash)) set.UnionWith(_dash);
            if (characters.HasFlag(CharacterClass.Punctuation)) set.UnionWith(_punctuation);
            if (characters.HasFlag(CharacterClass.Special)) set.UnionWith(_special);
            if (characters.HasFlag(CharacterClass.Brackets)) set.UnionWith(_brackets);
            if (characters.HasFlag(CharacterClass.High)) set.UnionWith(_high);

            return set.ToList();
        }
    }
    /// <summary>
    /// Holds an array pinned by a GCHandle from construction until disposal or finalization, so its
    /// address stays fixed for pointer code.
    /// </summary>
    public sealed class PinnedArray<T> : IList<T>, IDisposable
    {
        readonly T[] _array;
        GCHandle _handle;
        bool _isDisposed;

        public PinnedArray(int length)
        {
            _array = new T[length];
            _handle = GCHandle.Alloc(_array, GCHandleType.Pinned);
        }

        ~PinnedArray()
        {
            // Frees the pin if Dispose was never called. Dispose suppresses this finalizer, so the
            // handle is not freed twice.
            _handle.Free();
        }

        /// <summary>
        /// Hands out the pinned array itself, so writes through the result change the pinned
        /// contents; a null PinnedArray converts to null.
        /// </summary>
        public static implicit operator T[] (PinnedArray<T> value)
        {
            if (ReferenceEquals(value, null)) return null;
            return value._array;
        }

        #region IList Members and IDisposable Members

        public int Length { get { return _array.Length; } }

        int ICollection<T>.Count { get { return ((IList<T>)_array).Count; } }
        public bool IsReadOnly { get { return _array.IsReadOnly; } }

        public T this[int index]
        {
            get { return _array[index]; }
            set { _array[index] = value; }
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        { return ((IEnumerable<T>)_array).GetEnumerator(); }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        { return _array.GetEnumerator(); }

        /// <summary>
        /// Reachable only through IDisposable, as in a using block. The flag makes repeated calls
        /// do nothing.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (_isDisposed) return;
            _handle.Free();
            GC.SuppressFinalize(this);
            _isDisposed = true;
        }

        /// <summary>
        /// Add, Remove, Insert and RemoveAt go to the array's IList&lt;T&gt; implementation, which
        /// throws NotSupportedException because arrays have a fixed size.
        /// </summary>
        void ICollection<T>.Add(T item) { ((IList<T>)_array).Add(item); }
        void ICollection<T>.Clear() { ((IList<T>)_array).Clear(); }
        public bool Contains(T item)
        { return _array.Contains(item); }
        public void CopyTo(T[] array, int arrayIndex)
        { _array.CopyTo(array, arrayIndex); }
        bool ICollection<T>.Remove(T item) { return ((IList<T>)_array).Remove(item); }

        int IList<T>.IndexOf(T item) { return ((IList<T>)_array).IndexOf(item); }
        void IList<T>.Insert(int index, T item) { ((IList<T>)_array).Insert(index, item); }
        void IList<T>.RemoveAt(int index) { ((IList<T>)_array).RemoveAt(index); }
        #endregion
    }
}
