using System;

namespace Cyvaza.Core.Math
{
    /// <summary>
    /// Mersenne Twister random numbers (Math.NET's generator, a System.Random) with an unsigned range draw.
    /// </summary>
    public class MersenneTwister : MathNet.Numerics.Random.MersenneTwister
    {
        public MersenneTwister()
        {
        }

        public MersenneTwister(int seed)
            : base(seed)
        {
        }

        /// <summary>
        /// A number from start inclusive to until exclusive.
        /// </summary>
        public uint NextUInt32(uint start, uint until)
        {
            if (until <= start) throw new ArgumentOutOfRangeException("until", until, "Must be greater than start.");
            return start + (uint)(NextDouble() * (until - start));
        }
    }
}
