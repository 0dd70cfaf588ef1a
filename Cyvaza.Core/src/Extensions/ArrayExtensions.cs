using System;
using Cyvaza.Core.Cryptography;

namespace Cyvaza.Core.Extensions
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Both arrays must be non-null. Lengths are compared first, so arrays of different length
        /// never get hashed.
        /// </summary>
        public static bool HashEquals( this byte[] left, byte[] right )
        {
            if ( left == null )
                throw new ArgumentNullException( "left" );

            if ( right == null )
                throw new ArgumentNullException( "right" );

            if ( left.Length != right.Length )
                return false;

            // when the two byte arrays are reference equal we can skip any further hash calculations
            if ( ReferenceEquals( left, right ) )
                return true;

            // Both whole arrays are hashed, so the cost grows with their length even when they
            // differ early.
            var leftHash = Sha1.Compute( left );
            var rightHash = Sha1.Compute( right );

            return leftHash.Equals( rightHash );
        }
    }
}
