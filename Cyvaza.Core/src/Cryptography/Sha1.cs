/*
 * Wraps a 20-byte SHA-1 digest in a value type of five ints, so digests can be compared, hashed
 * and printed as 40 hex characters. Each Compute overload first reduces its input to a byte array
 * or a stream. It then hashes that with the supplied SHA1 instance or a temporary SHA1Managed, and
 * passes the digest bytes to the Sha1(byte[]) constructor. Equality, the hash code and ToString
 * read only the five fields.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using Cyvaza.Core.Extensions;

namespace Cyvaza.Core.Cryptography
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public partial struct Sha1 : IEquatable<Sha1>
    {
        /// <summary>
        /// Default value of the struct; its ToString is forty '0' characters.
        /// </summary>
        public static readonly Sha1 Zero = new Sha1();
        /// <summary>
        /// Digest length in bytes, matching the five 4-byte fields laid out back to back by Pack =
        /// 1.
        /// </summary>
        public static readonly int Size = 20;

        /// <summary>
        /// The digest is held as five 32-bit words; ToString prints them in field order _a to _e.
        /// </summary>
        private readonly int _a;
        private readonly int _b;
        private readonly int _c;
        private readonly int _d;
        private readonly int _e;

        public static Sha1 Compute(object value, SHA1 existingHash = null)
        {
            if (value == null) throw new ArgumentNullException("value");
            using (var s = new MemoryStream())
            {
                // BinaryFormatter writes the whole object graph, so every object reached must be
                // serializable or Serialize throws SerializationException.
                var formatter = new BinaryFormatter();
                formatter.Serialize(s, value);
                // Serialize leaves the position at the end; without rewinding, ComputeHash would
                // read nothing and return the digest of empty input.
                s.Position = 0;
                return Compute(s);
            }
        }

        public static Sha1 Compute(Stream stream, SHA1 existingHash = null)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            // A caller-supplied instance is reused and left for the caller to dispose; only an
            // instance created here is disposed in the finally block, even when hashing throws.
            var hash = existingHash ?? new SHA1Managed();
            byte[] bytes;
            try
            {
                bytes = hash.ComputeHash(stream);
            }
            finally
            {
                if (existingHash == null)
                    hash.Dispose();
            }
            return new Sha1(bytes);
        }

        public static Sha1 Compute(byte[] value, SHA1 existingHash = null)
        {
            if (value == null) throw new ArgumentNullException("value");
            // Same ownership rule as the stream overload: only the SHA1Managed created here is
            // disposed.
            var hash = existingHash ?? new SHA1Managed();
            byte[] bytes;
            try
            {
                bytes = hash.ComputeHash(value);
            }
            finally
            {
                if (existingHash == null)
                    hash.Dispose();
            }
            return new Sha1(bytes);
        }

        public static Sha1 Compute(string value, Encoding encoding = null, SHA1 existingHash = null)
        {
            if (value == null) throw new ArgumentNullException("value");
            var bytes = value.GetBytes(encoding);
            return Compute(bytes);
        }

        public static bool operator ==(Sha1 left, Sha1 right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Sha1 left, Sha1 right)
        {
            return !left.Equals(right);
        }

        public bool Equals(Sha1 other)
        {
            // Two digests are equal only when all five words, and so all 160 bits, match.
            return other._a == _a && other._b == _b && other._c == _c && other._d == _d && other._e == _e;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Null and any type other than Sha1 give false; a boxed Sha1 is unboxed and compared
            // field by field.
            if (!(obj is Sha1)) return false;
            return Equals((Sha1) obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply by 397 wrap on overflow instead of throwing when the
            // project is compiled with overflow checking.
            unchecked
            {
                int result = _a;
                result = (result*397) ^ _b;
                result = (result*397) ^ _c;
                result = (result*397) ^ _e;
                result = (result*397) ^ _d;
                return result;
            }
        }

        public override string ToString()
        {
            // x8 prints each int as eight lowercase, zero-padded hex digits, and negative ints as
            // their two's-complement bits, so -1 becomes ffffffff and the result is always 40
            // characters.
            return string.Format("{0:x8}{1:x8}{2:x8}{3:x8}{4:x8}", _a, _b, _c, _d, _e);
        }       
    }
}
