namespace Cyvaza.Core.Extensions
{
  using System;
  using System.Data.Entity.Infrastructure.Pluralization;
  using System.Globalization;
  using System.Numerics;
  using System.Text;
  using Cyvaza.Core.Money;
  using BigRational = Fractions.Fraction;

  /// <summary>
  /// Contains extensions methods for the <see cref="String"/> type.
  /// </summary>
  public static class StringExtensions
  {
    /// <summary>
    /// Lifts the string into a new enum
    /// </summary>
    /// <typeparam name="TEnum">The target enum type</typeparam>
    /// <param name="name">the enum name</param>
    /// <returns>the enum constant</returns>
    public static TEnum ToEnum<TEnum>(this string name)
    {
      return EnumRegistry.GetValue<TEnum>(name);
    }

    public static bool OrdinalEquals(this string s, string other, bool ignoreCase = false)
    {
      if (ReferenceEquals(s, other))
        return true;

      if (ReferenceEquals(s, null) || ReferenceEquals(other, null))
        return false;

      var cmp = ignoreCase
        ? StringComparer.OrdinalIgnoreCase.Compare(s, other)
        : StringComparer.Ordinal.Compare(s, other);

      return cmp == 0;
    }

    public static string ToFormat(this string format, params object[] args)
    {
      if (format == null) throw new ArgumentNullException("format");
      return string.Format(format, args);
    }

    public static byte[] GetBytes(this string value, Encoding encoding = null)
    {
      if (value == null) throw new ArgumentNullException("value");
      encoding = encoding ?? Encoding.UTF8;
      return encoding.GetBytes(value);
    }

    /// <summary>
    /// Computes the alphabetical ranking algorithm.
    /// </summary>
    /// <param name="s">The s.</param>
    /// <param name="cultureInfo">The culture info.</param>
    /// <returns></returns>
    public static BigRational ComputeAlphabeticalRankingIgnoreCase(this string s, CultureInfo cultureInfo = null)
    {
      if (s == null) throw new ArgumentNullException("s");
      cultureInfo = cultureInfo ?? CultureInfo.CurrentCulture;

      // Get binary sort key for the specified culture.
      byte[] key = cultureInfo.CompareInfo.GetSortKey(s, CompareOptions.IgnoreCase).KeyData;

      // Build floating point value from key so floating point values always reflect
      // the sort order of their source strings
      BigRational val = BigRational.Zero;
      // Each byte becomes a base-256 digit: the sum is Σ (256 − key[i]) / 256^i. For key {1, 2}
      // the result is 255 + 254/256. Inverting each byte means strings that sort earlier get
      // larger values.
      for (int i = 0; i < key.Length; i++)
      {
        var divisor = BigInteger.Pow(256, i);
        var remainder = new BigInteger(256 - key[i]);
        val += new BigRational(remainder, divisor);
      }
      return val;
    }

    public static bool IsInt32(this string s, IFormatProvider formatProvider = null)
    {
      if (s == null) throw new ArgumentNullException("s");

      int ignored;
      return formatProvider != null
        ? int.TryParse(s, NumberStyles.Integer, formatProvider, out ignored)
        : int.TryParse(s, out ignored);
    }

    public static bool Contains(this string source, string toCheck, StringComparison comparison)
    {
      if (source == null) throw new ArgumentNullException("source");
      // Same reference, including both null, counts as contained. An empty or null toCheck is
      // always contained.
      if (ReferenceEquals(source, toCheck)) return true;
      if (String.IsNullOrEmpty(toCheck)) return true;
      if (String.IsNullOrEmpty(source)) return false;
      return source.IndexOf(toCheck, comparison) >= 0;
    }

    public static TConversion? SafeConvert<TConversion>(this string source, IFormatProvider formatProvider = null)
      where TConversion : struct
    {
      // if there is no source specified, null.
      if (String.IsNullOrEmpty(source))
        return null;

      var fail = default(TConversion?);
      var target = typeof(TConversion).Name;
      // Dispatch is by the type's simple name, so a struct from another namespace named "Money" or
      // "Decimal" also takes that branch.
      switch (target)
      {
        case "Decimal":
        case "Money":
          decimal d;
          // NumberStyles.Any allows currency symbols, thousands separators and exponents.
          if (decimal.TryParse(source, NumberStyles.Any, formatProvider, out d))
            return (target == "Money") ? (TConversion?)(object)new Money(d) : (TConversion)(object)d;
          return fail;

        case "TimeSpan":
          TimeSpan ts;
          if (TimeSpan.TryParse(source, formatProvider, out ts))
            return (TConversion?)(object)ts;

          return fail;

        case "Boolean":
        case "Byte":
        case "Char":
        case "DateTime":
        case "Double":
        case "Int16":
        case "Int32":
        case "Int64":
        case "Single":
        case "UInt16":
        case "UInt32":
        case "UInt64":
          try
          {
            return (TConversion?)Convert.ChangeType(source, typeof(TConversion), formatProvider);
          }
          catch (Exception e)
          {
            // Fatal exceptions are rethrown. Every other conversion failure yields null.
            if (e.IsAlwaysFatal())
              throw;
            return fail;
          }
 
        default:
          throw new InvalidOperationException("An unsupported type parameter was included for TConversion: " + target);
      }
    }

    /// <summary>
    /// Pluralizes the source using the current culture info.
    /// </summary>
    /// <param name="source">The source.</param>
    public static string Pluralize(this string source)
    {
      // A new service is created on each call; it knows English only, whatever the current culture.
      var service = new EnglishPluralizationService();
      return service.Pluralize(source);
    }

    /// <summary>
    /// Singularizes the source using the current culture info.
    /// </summary>
    /// <param name="source">The source.</param>
    public static string Singularize(this string source)
    {
      var service = new EnglishPluralizationService();
      return service.Singularize(source);
    }
  }
}
