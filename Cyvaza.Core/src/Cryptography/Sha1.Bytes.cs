using System;

namespace Cyvaza.Core.Cryptography
{
    public partial struct Sha1
    {
        /// <summary>
        /// Takes a 20-byte digest as five big-endian words, so ToString gives the usual hex form.
        /// </summary>
        public Sha1(byte[] digest)
        {
            if (digest == null) throw new ArgumentNullException("digest");
            if (digest.Length != Size) throw new ArgumentException("Must be " + Size + " bytes long.", "digest");

            _a = word(digest, 0);
            _b = word(digest, 4);
            _c = word(digest, 8);
            _d = word(digest, 12);
            _e = word(digest, 16);
        }

        private static int word(byte[] bytes, int index)
        {
            return (bytes[index] << 24) | (bytes[index + 1] << 16) | (bytes[index + 2] << 8) | bytes[index + 3];
        }
    }
}
