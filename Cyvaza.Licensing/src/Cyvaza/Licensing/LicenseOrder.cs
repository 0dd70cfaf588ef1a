/*
 * Holds a license order and an optional bank card whose number is checked when it is assigned.
 * Setting BankCard.CardNumber strips spaces and hyphens, then walks a static prefix tree built
 * once from TypesByDefinition to find the card type. Where that type's rule asks for it, the
 * number must also pass a Luhn check; a rejected number clears the card's number, type and
 * verification code and rethrows. The static constructor fills the shared state (the tree, the
 * overall length bounds and a cache of thumbnail images from embedded PNG resources) before any
 * card is used. LicenseOrder's constructor checks the user count and total and fills defaults for
 * the dates and the reference number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;



namespace Cyvaza.Licensing {

  [ DataContract( Namespace = "http://ns.licensing.example/2014/licensing" ) ]
  public sealed partial class LicenseOrder {

    /// <summary>
    /// Unknown is zero, so it is the value of an unset field and what CardNumber yields for null;
    /// only members that are keys in TypesByDefinition can come out of a card number.
    /// </summary>
    public enum BankCardType {
      // Unknown type (the default)
      Unknown = 0,
      // Issuer Networks
      Visa = 1,
      MasterCard = 2,
      Discover = 3,
      AmericanExpress = 4,
      ChinaUnionPay = 5,
      DinersClubCarteBlanche = 6,
      DinersClubInternational = 7,
      DinersClubUnitedStatesAndCanada = 8,
      InstaPayment = 9,
      Jcb = 10,
      Laser = 11,
      Maestro = 12,
      Dankort = 13,
      VisaElectron = 14,
      // Canadian Cards
      CibcConvenienceCard = 1000,
      RoyalBankOfCanadaClientCard = 1001,
      TdCanadaTrustAccessCard = 1002,
      ScotiabankScotiaCard = 1003,
      BmoAbmCard = 1004,
      HsbcCanadaCard = 1005,
    }

    /// <summary>
    /// Members are numbered 1 to 12, so a calendar month number converts by a plain cast; 0 names
    /// no member.
    /// </summary>
    public enum Month {
      January = 1,
      February = 2,
      March = 3,
      April = 4,
      May = 5,
      June = 6,
      July = 7,
      August = 8,
      September = 9,
      October = 10,
      November = 11,
      December = 12,
    }

    [ DataContract( Namespace = "http://ns.licensing.example/2014/licensing" ) ]
    public sealed partial class BankCard {

      /// <summary>
      /// PNG bytes per card type, filled once by the static constructor; several Diners Club types
      /// point at one shared array.
      /// </summary>
      private static readonly Dictionary<BankCardType, byte[]> ThumbnailsByType = new Dictionary<BankCardType, byte[]>();

      [ DataMember ]
      public Month ExpireMonth { get { return expireMonth; } set { expireMonth = value; } }

      [ DataMember ]
      public int ExpireYear { get { return expireYear; } set { expireYear = value; } }
      
      /// <summary>
      /// Stores the number with whitespace and hyphens removed and sets Type as a side effect; null
      /// resets Type to Unknown and also clears VerificationCode.
      /// </summary>
      [ DataMember ]
      public string CardNumber {
        get { return cardNumber; }
        set {
          try {
            if ( null != value ) {
              // For example "4111 1111-1111 1111" becomes "4111111111111111" before the length,
              // prefix and checksum checks run.
              value = FilterPattern.Replace( value, string.Empty );
              BankCardType type;
              // False covers a wrong overall length, no typed prefix match and a failed Luhn
              // check; each ends in the exception below.
              if ( !CalculateCardTypeFromNumber( value, out type ) ) {
                throw new ArgumentException( "Card number is invalid." );
              }
              Type = type;
            }
            else {
              Type = BankCardType.Unknown;
              VerificationCode = null;
            }
            cardNumber = value;
          }
          catch ( ArgumentException ) {
            // Reentering the setter with null cannot throw and clears the stored number, Type and
            // VerificationCode, so a rejected value leaves no stale card data before the original
            // exception is rethrown.
            CardNumber = null;
            throw;
          }
        }
      }

      /// <summary>
      /// Not validated; cleared whenever CardNumber is set to null or a new number is rejected.
      /// </summary>
      [ DataMember ]
      public string VerificationCode { get { return verificationCode; } set { verificationCode = value; } }

      /// <summary>
      /// Outside this class the type cannot be chosen directly; the CardNumber setter derives it.
      /// </summary>
      [ DataMember ]
      public BankCardType Type { get { return type; } private set { type = value; } }
      
      /// <summary>
      /// Returns a fresh copy of the cached bytes, so a caller can change it without touching the
      /// shared cache or other cards; a type with no cache entry gives null.
      /// </summary>
      [ IgnoreDataMember ]
      public byte[] Thumbnail {
        get {
          byte[] bytes;
          if ( ThumbnailsByType.TryGetValue( Type, out bytes ) ) {
            var dimension = bytes.Length;
            var replacement = new byte[ dimension ];
            Buffer.BlockCopy( bytes, 0, replacement, 0, dimension );
            bytes = replacement;
          }
          return bytes;
        }
      }
      
      /// <summary>
      /// The manifest name is scoped by BankCard's namespace, so "Visa" looks up
      /// BankCardImages.Visa.png under that namespace; no such resource gives null.
      /// </summary>
      private static byte[] LoadBankCardImage( string type ) {

        var ownerType = typeof( BankCard );
        using ( var stream = ownerType.Assembly.GetManifestResourceStream( ownerType, $"BankCardImages.{ type }.png" ) ) {
          if ( stream is null ) {
            return null;
          }
          var length = ( int ) stream.Length;
          var bytes = new byte[ length ];
          stream.Read( bytes, 0, length );
          return bytes;
        }
      }

      private partial class BinRule {
        private static readonly char[] RangeSeparators = new char[] { '-' };

        private readonly bool hasLuhnChecksum;
        private readonly int minLength;
        private readonly int maxLength;
        private readonly string[] iinRanges;

        public bool HasLuhnChecksum { get { return hasLuhnChecksum; } }
        public int MinLength { get { return minLength; } }
        public int MaxLength { get { return maxLength; } }
        public string[] IinRanges { get { return iinRanges; } }

        /// <summary>
        /// Fixed-length form: minimum and maximum are both the given length, as with Visa's 16.
        /// </summary>
        public BinRule( bool luhnChecksum, int length, params string[] iinRanges )
          : this( luhnChecksum, length, length, iinRanges ) {
        }
        public BinRule( bool luhnChecksum, int minLength, int maxLength, params string[] iinRanges ) {
          this.hasLuhnChecksum = luhnChecksum;
          this.minLength = minLength;
          this.maxLength = maxLength;
          // CreateTree inserts each resulting entry as a literal leading digit string; Distinct
          // keeps one copy of each string.
          this.iinRanges = ExpandRanges( iinRanges ).Distinct().ToArray();
        }
        private bool Contains( string value ) { return value.Contains( "0" ); }
      }
      
      /// <summary>
      /// Tree structure used to calculate bank card types from card numbers.
      /// </summary>
      internal class PrefixNode {
        private readonly IList<PrefixNode> children;
        /// <summary>
        /// Types whose prefix ends exactly at this node, in insertion order; a lookup reports the
        /// first, so when two types share a prefix (6304 is both Laser and Maestro) the earlier
        /// insertion wins.
        /// </summary>
        private readonly List<BankCardType> cardTypes = new List<BankCardType>();

        public PrefixNode( string value, params BankCardType[] types ) {
          Value = value;
          children = new List<PrefixNode>();
          cardTypes.AddRange( types );
        }
        public string Value { get; private set; }
        public IList<PrefixNode> Children { get { return children; } }
        public IEnumerable<BankCardType> Types { get { return cardTypes; } }
        public void AddChild( string value, params BankCardType[] types ) {
          var node = new PrefixNode( value, types );
          Children.Add( node );
        }
        public void AddCardType( BankCardType type ) { cardTypes.Add( type ); }
        /// <summary>
        /// Splits a node on the effective left of the provided value into two nodes which can be traversed separately.
        /// </summary>
        public void SplitValue( string prefix ) {
          // Only prefix.Length is used to cut the suffix, so prefix must be a leading part of
          // Value. Example: a node "4026" typed VisaElectron split at "4" becomes "4" with no
          // types and one child "026" that takes over the types and all former children.
          if ( prefix == null ) {
            throw new ArgumentNullException( "prefix" );
          }
          var suffix = Value.Remove( 0, prefix.Length );
          Value = prefix;
          var moved = children.ToList();
          children.Clear();
          AddChild( suffix, cardTypes.ToArray() );
          // children[0] is the node just added, since the list was cleared first; hanging the old
          // children under it keeps every deeper path spelling the same digits.
          foreach ( var child in moved ) { children[ 0 ].Children.Add( child ); }
          // The shortened prefix alone no longer identifies these types, so they live only on the
          // suffix node.
          cardTypes.Clear();
        }
        public void RemoveChild( PrefixNode child ) {
          if ( child == null ) {
            throw new ArgumentNullException( "child" );
          }
          children.Remove( child );
        }
        public override string ToString() {
          return string.Format( "{0} ({1} children)", Value, Children.Count );
        }
      }
      // Regex to filter out any common punctuation from the input card number.
      private static readonly Regex FilterPattern = new Regex( @"[\s-]+", RegexOptions.Compiled | RegexOptions.Singleline );
      /// <summary>
      /// One rule per detectable type: Luhn flag, length bounds and IIN prefixes. It drives the
      /// tree, the overall length bounds and the Luhn decision after a type is found.
      /// </summary>
      private static readonly IDictionary<BankCardType, BinRule> TypesByDefinition = new Dictionary<BankCardType, BinRule> {
        { BankCardType.AmericanExpress, new BinRule( true, 15, "34", "37" ) },
        { BankCardType.ChinaUnionPay, new BinRule( false, 16, 19, "62", "88" ) },
        { BankCardType.DinersClubInternational, new BinRule( true, 14, "300-305", "36", "38", "39" ) },
        { BankCardType.Discover, new BinRule( true, 16, "6011", "622126-622925", "644-649", "65" ) },
        { BankCardType.InstaPayment, new BinRule( true, 16, "637-639" ) },
        { BankCardType.Jcb, new BinRule( true, 16, "3528-3589", "2131" ) },
        { BankCardType.Laser, new BinRule( true, 16, 19, "6304", "6706", "6709", "6771" ) },
        { BankCardType.Maestro, new BinRule( true, 12, 19, "5018", "5020", "5038", "5612", "5893", "6304", "6759", "6761", "6762", "6763", "6764", "6765" ) },
        { BankCardType.Dankort, new BinRule( true, 16, "5019" ) },
        { BankCardType.MasterCard, new BinRule( true, 16, "51-55" ) },
        { BankCardType.Visa, new BinRule( true, 16, "4" ) },
        { BankCardType.VisaElectron, new BinRule( true, 16, "4026", "417500", "4508", "4844", "4913", "4917" ) },
        { BankCardType.TdCanadaTrustAccessCard, new BinRule( true, 19, "4514" ) },
        { BankCardType.BmoAbmCard, new BinRule( true, 16, "463676" ) },
      };
      /// <summary>
      /// Shortest and longest lengths over all rules, 12 from Maestro and 19 from several; a number
      /// outside this range is rejected before any tree walk.
      /// </summary>
      private static readonly int CardNumberMinLength;
      private static readonly int CardNumberMaxLength;
      private static readonly PrefixNode Tree;

      private BankCardType type;
      private string cardNumber;
      private string verificationCode;
      private Month expireMonth;
      private int expireYear;

      /// <summary>
      /// Field initializers, including TypesByDefinition, run before this body, so the bounds and
      /// the tree are computed from a filled table.
      /// </summary>
      static BankCard() {
        CardNumberMinLength = TypesByDefinition.Min( _ => _.Value.MinLength );
        CardNumberMaxLength = TypesByDefinition.Max( _ => _.Value.MaxLength );

        Tree = CreateTree();

        ThumbnailsByType[ BankCardType.Visa ] = LoadBankCardImage( "Visa" );
        ThumbnailsByType[ BankCardType.VisaElectron ] = LoadBankCardImage( "Visa_Electron" );
        ThumbnailsByType[ BankCardType.MasterCard ] = LoadBankCardImage( "MasterCard" );
        ThumbnailsByType[ BankCardType.Laser ] = LoadBankCardImage( "Laser" );
        ThumbnailsByType[ BankCardType.Jcb ] = LoadBankCardImage( "JCB" );
        ThumbnailsByType[ BankCardType.Discover ] = LoadBankCardImage( "Discover" );
        ThumbnailsByType[ BankCardType.DinersClubCarteBlanche ] = LoadBankCardImage( "Diners_Club_International" );
        // The Diners Club types share one array instance; Thumbnail hands out copies, so callers
        // never see the sharing.
        ThumbnailsByType[ BankCardType.DinersClubInternational ] = ThumbnailsByType[ BankCardType.DinersClubCarteBlanche ];
        ThumbnailsByType[ BankCardType.DinersClubUnitedStatesAndCanada ] = ThumbnailsByType[ BankCardType.DinersClubCarteBlanche ];
        ThumbnailsByType[ BankCardType.ChinaUnionPay ] = LoadBankCardImage( "China_UnionPay" );
        ThumbnailsByType[ BankCardType.AmericanExpress ] = LoadBankCardImage( "American_Express" );
      }

      /// <summary>
      /// Builds a compressed prefix tree in which each node holds a digit string and a root path
      /// spells a prefix. For each rule prefix it descends while the remaining text starts with the
      /// node's value and a child shares the next digit, then tags a node, splits it at the common
      /// part, or adds a child. Example: with "4026" under the root, inserting "4508" splits it
      /// into "4" with children "026" and "508".
      /// </summary>
      private static PrefixNode CreateTree() {

        // The root has an empty value and one default type, Unknown, so a lookup that reaches no
        // deeper typed node reports Unknown.
        var root = new PrefixNode( string.Empty, new BankCardType[ 1 ] );
        foreach ( var bankCardEntry in TypesByDefinition ) {
          var bankCardType = bankCardEntry.Key;
          var iinMapping = bankCardEntry.Value;
          foreach ( var prefix in iinMapping.IinRanges ) {
            var cursor = root;
            var isProcessed = false;
            var suffix = prefix;
            while ( !isProcessed ) {
              if ( suffix == cursor.Value ) {
                cursor.AddCardType( bankCardType );
                isProcessed = true;
              }
              else {
                string leftPrefix, rightSuffix;
                if ( suffix.StartsWith( cursor.Value ) ) {
                  var length = cursor.Value.Length;
                  var rest = suffix.Substring( length, suffix.Length - length );
                  // Children are matched on their first digit only; insertion always passes
                  // through this lookup, so no two children share a first digit and the pick is
                  // unambiguous.
                  PrefixNode child = cursor.Children.FirstOrDefault( _ => IsApplicable( rest, _.Value ) );
                  if ( child != null ) {
                    suffix = rest;
                    cursor = child;
                    continue;
                  }
                }
                // Common leading part of the remaining prefix and the node value, e.g. "4508" and
                // "4026" give "4"; against the root's empty value it is empty.
                leftPrefix = suffix.Zip( cursor.Value, Tuple.Create )
                              .TakeWhile( _ => _.Item1 == _.Item2 )
                              .Select( _ => _.Item1 )
                              .Aggregate( string.Empty, ( f, s ) => f + s );
                rightSuffix = suffix;
                if ( !string.IsNullOrEmpty( leftPrefix ) ) {
                  if ( cursor.Value != leftPrefix ) {
                    // Shortens this node to the common part so the new branch can sit beside the
                    // old remainder.
                    cursor.SplitValue( leftPrefix );
                  }
                  rightSuffix = suffix.Remove( 0, leftPrefix.Length );
                }
                // The prefix ends exactly at this node, e.g. inserting "45" where a node "514"
                // sits under "4" splits it to "5" and tags that node.
                if ( rightSuffix == string.Empty ) {
                  cursor.AddCardType( bankCardType );
                }
                else {
                  cursor.AddChild( rightSuffix, bankCardType );
                }
                isProcessed = true;
              }
              // Reached only once the prefix is placed, since descending uses continue; the loop
              // then ends.
              cursor = root;
            }
          }
        }

        return root;
      }
            
      /// <summary>
      /// From the rightmost digit, every second digit is doubled, less 9 when above 9, and the
      /// total must be a multiple of 10. For 79927398713 the doubled digits give 2+7+6+4+9 = 28,
      /// the others 42, total 70, so it passes; any non-digit fails.
      /// </summary>
      private static bool PerformLuhnChecksum( string value ) {
        int[] digits;
        if ( !TryParseIntArray( value, out digits ) ) {
          return false;
        }
        return digits.Reverse().Select( ( digit, index ) => {
          if ( index % 2 == 1 ) {
            digit *= 2;
            if ( digit > 9 ) {
              digit -= 9;
            }
          }
          return digit;
        } ).Sum() % 10 == 0;
      }
      
      /// <summary>
      /// Checks the overall length bounds, then walks the tree from the root, consuming each node's
      /// value at pos and remembering the deepest node that carries types; that node's first type
      /// is the result.
      /// </summary>
      private static bool CalculateCardTypeFromNumber( string value, out BankCardType type ) {
        if ( value.Length < CardNumberMinLength || value.Length > CardNumberMaxLength ) {
          type = BankCardType.Unknown;
          return false;
        }
        var pos = 0;
        // The root always matches and carries Unknown, so after the first step this points at
        // least to the root.
        PrefixNode matchingLeafWithWildcardsRemoved = null;
        var child = Tree;
        var stillTraversing = true;
        while ( stillTraversing ) {
          var currentValue = child.Value;
          if ( !IsApplicable( value, pos, currentValue ) ) {
            type = BankCardType.Unknown;
            return false;
          }
          pos += currentValue.Length;
          if ( child.Types.Any() ) {
            matchingLeafWithWildcardsRemoved = child;
          }
          // Children differ in their first digit, so at most one can match its full value here.
          child = child.Children.FirstOrDefault( _ => IsApplicable( value, pos, _.Value ) );
          stillTraversing = child != null;
        }
        // For 4111111111111111 the walk passes the root and the "4" node, no child under "4"
        // matches the digits that follow, so that node's type, Visa, is reported.
        type = matchingLeafWithWildcardsRemoved != null ? matchingLeafWithWildcardsRemoved.Types.FirstOrDefault() : BankCardType.Unknown;
        // Unknown here means no node below the root matched.
        if ( type == BankCardType.Unknown ) {
          return false;
        }
        // Apart from the root's Unknown the tree holds only TypesByDefinition keys, so this lookup
        // finds a rule; ChinaUnionPay is the one rule without Luhn.
        return TypesByDefinition[ type ].HasLuhnChecksum ? PerformLuhnChecksum( value ) : true;
      }

      /// <summary>
      /// True when pattern occurs in value at startIndex; an empty pattern matches anywhere up to
      /// the end, which lets the root's empty value pass.
      /// </summary>
      private static bool IsApplicable( string value, int startIndex, string pattern ) {
        var length = pattern.Length;
        if ( value.Length - startIndex < length ) {
          return false;
        }
        for ( var i = 0; i < length; i++ ) {
          if ( value[ i + startIndex ] != pattern[ i ] ) {
            return false;
          }
        }
        return true;
      }

      /// <summary>
      /// Compares first characters only; an empty string on either side never matches, so an
      /// exhausted prefix never descends further.
      /// </summary>
      private static bool IsApplicable( string value, string wildcard ) {
        if ( string.IsNullOrEmpty( value ) || string.IsNullOrEmpty( wildcard ) ) {
          return false;
        }
        return value[ 0 ] == wildcard[ 0 ];
      }
      
      /// <summary>
      /// Maps each character to its digit by subtracting '0'; any character outside 0 to 9 returns
      /// false with the array only partly filled.
      /// </summary>
      private static bool TryParseIntArray( string value, out int[] array ) {
        var size = value.Length;
        array = new int[ size ];
        for ( var i = 0; i < size; i++ ) {
          var character = value[ i ];
          array[ i ] = character - '0';
          if ( array[ i ] < 0 || array[ i ] > 9 ) {
            return false;
          }
        }
        return true;
      }
    }

    private FeatureSet features;
    private bool enableDownloads;
    private long? licenseId;
    private string licenseeName;
    private string referenceNumber;
    private string customerNumber;
    private int userCount;
    private LicensedProducts product;
    private DateTime? expiration;
    private BankCard card;
    private decimal total;
    private DateTimeOffset orderDate;
    private string notes;
    private Version fromVersion;
    private Version toVersion;
    private LicenseTypes licenseType;
    private Address billingAddress;
    private string customerEmail;
    private SubscriptionDuration? subscriptionDuration;
    private short activationsTotal;
    private MachineUniqueId forMachineId;
    private short? numberOfBillingPeriods;
    private DateTimeOffset? startsOnChargeDate;

    /// <summary>
    /// Rejects a user count of zero or less and a negative total. Defaults: OrderDate is local now,
    /// StartsOnChargeDate UTC now, ReferenceNumber a new GUID, total zero, one billing period.
    /// Card, LicenseeName, BillingAddress, ActivationsTotal and ForMachineId are left unset.
    /// </summary>
    public LicenseOrder( LicenseTypes licenseType, int userCount, LicensedProducts product, FeatureSet features, Version fromVersion, Version toVersion, DateTime? expiration = null, string customerNumber = null, string email = null, decimal? total = null, string referenceNumber = null, string notes = null, SubscriptionDuration? subscriptionDuration = null, Int64? licenseId = null, DateTimeOffset? orderDate = null, short numberOfBillingPeriods = 1, bool enableDownloads = false, DateTimeOffset ? startsOnChargeDate = null  ) {
      if ( userCount <= 0 ) {
        throw new ArgumentOutOfRangeException( nameof( userCount ), userCount, @"Users count must be greater than zero." );
      }
      // A null total makes this lifted comparison false, so it passes and becomes zero below.
      if ( total < decimal.Zero ) {
        throw new ArgumentOutOfRangeException( nameof( total ), total, @"Total must not be negative." );
      }
      OrderDate = orderDate ?? DateTimeOffset.Now;
      LicenseId = licenseId;
      CustomerNumber = customerNumber;
      CustomerEmail = email;
      LicenseType = licenseType;
      this.UserCount = userCount;
      this.Product = product;
      this.Features = features;
      this.FromVersion = fromVersion;
      this.ToVersion = toVersion;
      this.Expiration = expiration;
      this.Total = total ?? decimal.Zero;
      // Format "d" gives 32 hex digits in hyphen-separated groups; a caller-supplied reference is
      // kept unchanged.
      this.ReferenceNumber = referenceNumber ?? Guid.NewGuid().ToString( "d" );
      this.Notes = notes;
      this.AutoRenewalDuration = subscriptionDuration;
      this.NumberOfBillingPeriods = numberOfBillingPeriods;
      this.EnableDownloads = enableDownloads;
      this.StartsOnChargeDate = startsOnChargeDate ?? DateTimeOffset.UtcNow;
    }

    [ DataMember ][ JsonProperty ]
    public bool EnableDownloads { get { return enableDownloads; } set { enableDownloads = value; } }

    [ DataMember ][ JsonProperty ]
    public long? LicenseId { get { return licenseId; } set { licenseId = value; } }

    [ DataMember ][ JsonProperty ]
    public string LicenseeName { get { return licenseeName; } set { licenseeName = value; } }

    /// <summary>
    /// Read-only outside the class; [JsonProperty] lets Json.NET use the non-public setter when
    /// reading JSON.
    /// </summary>
    [ DataMember ][ JsonProperty ]
    public string ReferenceNumber { get { return referenceNumber; } private set { referenceNumber = value; } }

    [ DataMember ][ JsonProperty ]
    public string CustomerNumber { get { return customerNumber; } private set { customerNumber = value; } }

    [ DataMember ][ JsonProperty ]
    public int UserCount { get { return userCount; } private set { userCount = value; } }

    [ DataMember ][ JsonProperty ]
    public LicensedProducts Product { get { return product; } private set { product = value; } }

    [ DataMember ][ JsonProperty ]
    public DateTime? Expiration { get { return expiration; } set { expiration = value; } }

    /// <summary>
    /// Derived from AutoRenewalDuration; the setter discards its value, so a deserialized
    /// IsRenewing has no effect and the getter never returns null.
    /// </summary>
    [ DataMember ][ JsonProperty ]
    public bool? IsRenewing { get { return AutoRenewalDuration.HasValue; } set { } }

    [ DataMember ][ JsonProperty ]
    public BankCard Card { get { return card; } set { card = value; } }

    /// <summary>
    /// Never returns null: a missing set is created on first read and kept, even after null is
    /// assigned.
    /// </summary>
    [ DataMember ][ JsonProperty ]
    public FeatureSet Features { get { return features ?? ( features = new FeatureSet() ); } set { features = value; } }

    [ DataMember ][ JsonProperty ]
    public decimal Total { get { return total; } set { total = value; } }

    [ DataMember ][ JsonProperty ]
    public DateTimeOffset OrderDate { get { return orderDate; } set { orderDate = value; } }

    [ DataMember ][ JsonProperty ]
    public string Notes { get { return notes; } private set { notes = value; } }

    [ DataMember ][ JsonProperty ]
    public Version FromVersion { get { return fromVersion; } set { fromVersion = value; } }

    [ DataMember ][ JsonProperty ]
    public Version ToVersion { get { return toVersion; } set { toVersion = value; } }

    [ DataMember ][ JsonProperty ]
    public LicenseTypes LicenseType { get { return licenseType; } set { licenseType = value; } }

    [ DataMember ][ JsonProperty ]
    public Address BillingAddress { get { return billingAddress; } set { billingAddress = value; } }

    [ DataMember ][ JsonProperty ]
    public string CustomerEmail { get { return customerEmail; } set { customerEmail = value; } }

    /// <summary>
    /// Backed by subscriptionDuration, which the constructor fills from its argument of that name;
    /// IsRenewing follows whether it has a value.
    /// </summary>
    [ DataMember ][ JsonProperty ]
    public SubscriptionDuration? AutoRenewalDuration { get { return subscriptionDuration; } set { subscriptionDuration = value; } }

    [ DataMember ][ JsonProperty ]
    public short ActivationsTotal { get { return activationsTotal; } set { activationsTotal = value; } }

    [ DataMember ][ JsonProperty ]
    public MachineUniqueId ForMachineId { get { return forMachineId; } set { forMachineId = value; } }

    [ DataMember ][ JsonProperty ]
    public short? NumberOfBillingPeriods { get { return numberOfBillingPeriods; } set { numberOfBillingPeriods = value; } }

    [ DataMember ][ JsonProperty ]
    public DateTimeOffset? StartsOnChargeDate { get { return startsOnChargeDate; } set { startsOnChargeDate = value; } }

    [ DataContract( Namespace = "http://ns.licensing.example/2014/licensing" ) ]
    public class Address {
      [ DataMember ] public string FirstName { get; set; }
      [ DataMember ] public string LastName { get; set; }
      [ DataMember ] public string StreetAddress { get; set; }
      [ DataMember ] public string City { get; set; }
      [ DataMember ] public string StateOrRegion { get; set; }
      [ DataMember ] public string Zip { get; set; }
      [ DataMember ] public string Country { get; set; }
    }
  }
}
