/*
 * Formats nullable DateTimeOffset and DateTime values and returns a fallback text when the value
 * is null; the two-argument overloads pass a null fallback, which yields String.Empty.
 */
namespace Cyvaza.Core.Extensions
{
    using System;

    public static class DateTimeExtensions
    {
        public static string ToStringOrDefault(this DateTimeOffset? source, string format, string defaultValue)
        {
            if (source.HasValue)
            {
                // format goes straight to ToString, where a null or empty format gives the general
                // "G" pattern.
                return source.Value.ToString(format);
            }
            else
            {
                // A null or empty defaultValue both end in String.Empty, so a missing value never
                // yields null.
                if (!String.IsNullOrEmpty(defaultValue))
                {
                    return defaultValue;
                }

                return String.Empty;
            }
        }

        public static string ToStringOrDefault(this DateTimeOffset? source, string format)
        {
            return source.ToStringOrDefault(format, null);
        }

        public static string ToStringOrDefault(this DateTime? source, string format, string defaultValue)
        {
            if (source.HasValue)
            {
                return source.Value.ToString(format);
            }
            else
            {
                if (!String.IsNullOrEmpty(defaultValue))
                {
                    return defaultValue;
                }

                return String.Empty;
            }
        }

        public static string ToStringOrDefault(this DateTime? source, string format)
        {
            return source.ToStringOrDefault(format, null);
        }
    }
}
