/*
 * An immutable value holding the parts of a double exactly as passed to the constructor: sign,
 * exponent, integer significand and a finiteness flag; no field is checked or derived.
 */
namespace Cyvaza.Core.Math
{
    using System;

    public struct DoubleDescriptor
    {
        private readonly int _sign;
        private readonly int _exp;
        private readonly long _significand;
        private readonly bool _isFinite;

        public DoubleDescriptor(int sign, int exp, long significand, bool isFinite)
        {
            _sign = sign;
            _exp = exp;
            _significand = significand;
            _isFinite = isFinite;
        }

        public int Sign
        {
            get { return _sign; }
        }

        public int Exp
        {
            get { return _exp; }
        }

        public long Significand
        {
            get { return _significand; }
        }

        public bool IsFinite
        {
            get { return _isFinite; }
        }

        public bool IsDenormal
        {
            // In IEEE 754 doubles, subnormal values are significand × 2^-1074 when the significand
            // is read as an integer, so this test holds only if the constructor receives exponents
            // in that form.
            get { return _exp == -1074; }
        }
    }
}
