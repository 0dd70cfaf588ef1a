/*
 * Produces a sequence of pseudo-random integers by stepping a shift register whose feedback taps
 * come from a table indexed by register width. The constructor picks the tap value and loads the
 * masked seed into the register. Each Next call advances the register once and returns it, while
 * Period counts steps since the register last equaled the seed.
 */
using System;

namespace Cyvaza.Core.Math
{
    public sealed class MaximalLinearFeedbackShiftRegister
    {
        /// <summary>
        /// Kept to detect when the register returns to its starting value, which resets Period.
        /// </summary>
        readonly uint _seed;
        readonly uint _characteristicPolynomial;

        long _register;

        [CLSCompliant(false)]
        public MaximalLinearFeedbackShiftRegister(int registerBits = 32, uint seed = 1)
        {
            if (registerBits < 3 || registerBits > 32)
            {
                throw new ArgumentOutOfRangeException("registerBits", registerBits, "Parameter must be between 3 and 32.");
            }

            if (seed == 0)
            {
                throw new ArgumentOutOfRangeException("seed", seed, "Parameter cannot be 0");
            }

            // Mask of registerBits ones, e.g. 3 bits gives 7; for 32 bits, 2^32-1 still fits in
            // uint.
            uint mask = (uint)(System.Math.Pow(2, registerBits) - 1);
            seed &= mask;

            // Indices 0 to 2 hold 0 and are never read, since registerBits is at least 3.
            _characteristicPolynomial = _characteristicPolynomials[registerBits];
            _seed = seed;
            _register = seed;
        }

        [CLSCompliant(false)]
        public uint Period { get; private set; }

        //Stein, Clifford; Cormen, Thomas H.; Leiserson, Charles E.; Rivest, Ronald L. (2009)
        [CLSCompliant(false)]
        public uint Next()
        {
            // One step: shift right and, if the bit shifted out was 1, XOR in the taps. With 3
            // bits, taps 6 and register 1: 1 shifts to 0, then XOR gives 6; the next calls give 3,
            // 7, 5, 4, 2, 1.
            long lowBit = _register & 0x1;

            _register = _register >> 1;

            if (lowBit == 1)
            {
                _register = _register ^ _characteristicPolynomial;
            }

            // Returning to the seed resets Period, so after the 1 above it reads 0; otherwise it
            // counts up.
            if (_register == _seed)
            {
                Period = 0;
            }
            else
            {
                Period++;
            }

            return (uint)_register;
        }

        //Table of polynomials: http://www.xilinx.com/support/documentation/application_notes/xapp052.pdf
        readonly static uint[] _characteristicPolynomials = { 
            0          ,
            0          ,
            0          ,
            6          ,
            12         ,
            20         ,
            48         ,
            96         ,
            184        ,
            272        ,
            576        ,
            1280       ,
            2089       ,
            4109       ,
            8213       ,
            24576      ,
            53256      ,
            73728      ,
            132096     ,
            262179     ,
            589824     ,
            1310720    ,
            3145728    ,
            4325376    ,
            14745600   ,
            18874368   ,
            33554467   ,
            67108883   ,
            150994944  ,
            335544320  ,
            536870953  ,
            1207959552 ,
            2149580803 ,
        };
    }
}
