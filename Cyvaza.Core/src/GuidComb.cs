/*
 * Makes Guids with structured trailing bytes: NewGuidComb() stamps a random Guid's last six bytes
 * with the UTC day and time of day, while the Type overloads keep a per-type hash in the last
 * eight bytes and fall back to the time stamp for a null type.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Cyvaza.Core {
  public static class GuidComb {
    public static Guid NewGuidComb() {
      byte[] guidArray = Guid.NewGuid().ToByteArray();

      DateTime now = DateTime.UtcNow;

      var daysSince1900 = new TimeSpan(now.Ticks - _epoch.Ticks);
      TimeSpan timeOfDay = now.TimeOfDay;

      byte[] daysArray = BitConverter.GetBytes(daysSince1900.Days);
      // Counts time of day in units of about 3.33 ms, so one second gives 300 and a whole day
      // stays near 25.9 million, within four bytes.
      byte[] millisecondsArray = BitConverter.GetBytes((long)(timeOfDay.TotalMilliseconds / 3.333333));

      Array.Reverse(daysArray);
      Array.Reverse(millisecondsArray);

      // After the reversals, bytes 10–11 take the low two bytes of the day count and bytes 12–15
      // the low four of the time units, high byte first.
      Array.Copy(daysArray, daysArray.Length - 2, guidArray, guidArray.Length - 6, 2);
      Array.Copy(millisecondsArray, millisecondsArray.Length - 4, guidArray, guidArray.Length - 4, 4);

      return new Guid(guidArray);
    }
    public static Guid NewGuidComb<T>() {
      return NewGuidComb(typeof(T));
    }
    public static Guid NewGuidComb(Type type) {
      if(type == null) { return NewGuidComb(); }
      Uri uri = Namespaces.FromType(type);
      byte[] uriBytes = Encoding.UTF8.GetBytes(uri.ToString());
      byte[] hash;
      // One shared hash instance is not safe for concurrent use, so callers take turns.
      lock (_hash) {
        hash = _hash.ComputeHash(uriBytes);
      }
      byte[] randomBytes = Guid.NewGuid().ToByteArray();
      // Random bytes replace the first half of the 16-byte MD5 hash, so only the second half is
      // fixed per type.
      Buffer.BlockCopy(randomBytes, 0, hash, 0, 8);
      return new Guid(hash);
    }

    private static readonly HashAlgorithm _hash = HashAlgorithm.Create("MD5");

    private static readonly DateTime _epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
  }
}
