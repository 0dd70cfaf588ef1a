/*
 * Formats convertible values in a fixed culture, tests nullable Guids for null or empty, and
 * converts between a double and its sign, exponent and mantissa. GetDescriptor reads the IEEE 754
 * bits through an overlay struct, and GetDoubleFromParts normalizes the mantissa with the
 * leading-zero counters before packing the fields back.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Cyvaza.Core.Math;

namespace Cyvaza.Core.Extensions
{
    public static class NumberExtensions
    {
        /// <summary>
        /// Invariant-culture represenation of number as string.
        /// </summary> 
        [CLSCompliant(false)]
        public static string ToInvariantString<T>(this T item) where T : IConvertible
        {
            return item.ToString(CultureInfo.InvariantCulture);
        }

        [CLSCompliant(false)]
        public static string ToCurrentCultureString<T>(this T item) where T : IConvertible
        {
            return item.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns true if guid is null or Guid.Empty.
        /// </summary> 
        public static bool IsNullOrEmpty(this Guid? guid)
        {
            return !guid.HasValue || guid.Value == Guid.Empty;
        }

        /// <summary>
        /// Both fields share offset 0, so writing the double and reading the ulong reinterprets the
        /// same 64 bits without numeric conversion.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DoubleUlong
        {
            [FieldOffset(0)] public double dbl;
            [FieldOffset(0)] public ulong uu;
        }

        public static DoubleDescriptor GetDescriptor(this double dbl)
        {
            DoubleUlong v;
            v.uu = 0;
            v.dbl = dbl;

            // Shifting right by 62 moves the sign bit to bit 1, so the mask gives 0 or 2 and sign
            // becomes 1 or -1.
            int sign = 1 - (int)((v.uu >> 62) & 2);
            long man = (long)(v.uu & 0xFFFFFFFFFFFFF);
            int exp = (int)(v.uu >> 52 & 2047);
            bool norm = false;

            // A zero exponent means zero or a subnormal: subnormals get exponent -1074 with no
            // implicit bit, while zero keeps exponent 0.
            if (exp == 0)
            {
                norm = true;
                if (man != 0)
                    exp = -1074;
            }
            else if (exp == 2047)
            {
                exp = Int32.MaxValue;
            }
            else
            {
                norm = true;
                // Normal numbers add the implicit bit 2^52 and unbias by 1075 so the value equals
                // man * 2^exp; for 1.0 the raw exponent 1023 gives man 2^52 and exp -52.
                man |= 0x10000000000000;
                exp -= 1075;
            }

            return new DoubleDescriptor(sign, exp, man, norm);
        }

        public static double GetDoubleFromParts(int sign, int exp, long man)
        {
            DoubleUlong res;
            res.dbl = 0.0;
            ulong uu = (ulong)man;

            if (man == 0)
            {
                res.uu = 0;
            }
            else
            {
                // Moves the highest set bit to bit 52 (11 leading zeros) and adjusts exp so man *
                // 2^exp is kept; right shifts drop low bits.
                int cbitShift = cbitHighZero(uu) - 11;
                if (cbitShift < 0)
                {
                    man >>= -cbitShift;
                }
                else
                {
                    man <<= cbitShift;
                }
                uu = (ulong)man;
                exp -= cbitShift;

                exp += 1075;

                if (exp >= 2047)
                {
                    res.uu = 0x7FF0000000000000;
                }
                else if (exp <= 0)
                {
                    // Subnormal range: the mantissa, leading bit included, is shifted right by one
                    // minus the rebiased exponent, and anything smaller becomes zero.
                    exp--;
                    if (exp < -52)
                    {
                        res.uu = 0;
                    }
                    else
                    {
                        res.uu = uu >> -exp;
                    }
                }
                else
                {
                    res.uu = (uu & 0xFFFFFFFFFFFFF) | ((ulong)exp << 52);
                }
            }

            if (sign < 0)
            {
                res.uu |= 0x8000000000000000;
            }

            return res.dbl;
        }

        private static int cbitHighZero(ulong uu)
        {
            if ((uu & 0xFFFFFFFF00000000) == 0)
                return 32 + cbitHighZero((uint)uu);
            return cbitHighZero((uint)(uu >> 32));
        }

        private static int cbitHighZero(uint u)
        {
            if (u == 0)
                return 32;

            // Binary search on the top 16, 8, 4, 2 and 1 bits, adding each clear run and shifting
            // it out; for 0x00010000 the steps add 8, 4, 2 and 1, giving 15.
            int cbit = 0;
            if ((u & 0xFFFF0000) == 0)
            {
                cbit += 16;
                u <<= 16;
            }
            if ((u & 0xFF000000) == 0)
            {
                cbit += 8;
                u <<= 8;
            }
            if ((u & 0xF0000000) == 0)
            {
                cbit += 4;
                u <<= 4;
            }
            if ((u & 0xC0000000) == 0)
            {
                cbit += 2;
                u <<= 2;
            }
            if ((u & 0x80000000) == 0)
            {
                cbit += 1;
            }
            return cbit;
        }
    }
}
