/*
 * Hashes a byte sequence with FNV-1a, then scrambles the 32-bit result with shift-add and
 * shift-xor rounds and returns it as a signed int.
 */
using System.Collections.Generic;
using System.Linq;

namespace AntiDebugging
{
    internal static class Fnv1aHash
    {
        public static int ComputeHash(IEnumerable<byte> data)
        {
            uint hash = data.Aggregate(2166136261u, (current, value) => (current ^ value) * 16777619u);

            hash += hash << 13;
            hash ^= hash >> 7;
            hash += hash << 3;
            hash ^= hash >> 17;

            return (int)(hash + (hash << 5));
        }
    }
}
