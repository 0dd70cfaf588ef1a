using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cyvaza.Licensing
{
  public sealed partial class LicenseOrder {
    public sealed partial class BankCard {
      private partial class BinRule {
        /// <summary>
        /// Expands each "from-to" range of equal-length prefixes ("51-55") into its prefixes
        /// (51, 52, 53, 54, 55); a single prefix ("4") stands for itself.
        /// </summary>
        private static IEnumerable<string> ExpandRanges( IEnumerable<string> ranges ) {
          foreach ( var range in ranges ) {
            var bounds = range.Split( RangeSeparators );
            if ( bounds.Length == 1 ) {
              yield return bounds[ 0 ].Trim();
              continue;
            }
            if ( bounds.Length != 2 || bounds[ 0 ].Trim().Length != bounds[ 1 ].Trim().Length ) {
              throw new ArgumentException( "Not a prefix range: " + range, nameof( ranges ) );
            }
            var from = long.Parse( bounds[ 0 ], CultureInfo.InvariantCulture );
            var to = long.Parse( bounds[ 1 ], CultureInfo.InvariantCulture );
            var width = bounds[ 0 ].Trim().Length;
            for ( var prefix = from; prefix <= to; prefix++ ) {
              yield return prefix.ToString( CultureInfo.InvariantCulture ).PadLeft( width, '0' );
            }
          }
        }
      }
    }
  }
}
