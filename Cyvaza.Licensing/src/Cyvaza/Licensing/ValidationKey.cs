/*
 * Wraps a licence key string that must not be blank, as an immutable value whose equality, hashing
 * and text form all come from that string, compared ordinally and case-sensitively.
 */
using System;

namespace Cyvaza.Licensing
{
	public sealed class ValidationKey : IEquatable<ValidationKey>
	{
		private readonly string _keyValue;
		public ValidationKey(string keyValue)
		{
			// A null key raises ArgumentNullException and a whitespace-only or empty one raises
			// ArgumentException, so KeyValue is never blank.
			if (keyValue == null)
			{
				throw new ArgumentNullException("keyValue");
			}
			if (string.IsNullOrWhiteSpace(keyValue))
			{
				throw new ArgumentException("No licence key was provided.", "keyValue");
			}
			_keyValue = keyValue;
		}
		public string KeyValue  => _keyValue;

		public static explicit operator string(ValidationKey key)
		{
			return key?.KeyValue;
		}
		public static bool operator ==(ValidationKey left, ValidationKey right)
		{
			// object.Equals handles null on either side before calling the override, so two null
			// keys compare equal.
			return object.Equals(left, right);
		}
		public static bool operator !=(ValidationKey left, ValidationKey right)
		{
			return !object.Equals(left, right);
		}
		public override string ToString()
		{
			return KeyValue;
		}
		public bool Equals(ValidationKey other)
		{
			// The casts to object keep these checks from recursing into the overloaded operators.
			if ((object)other == null)
			{
				return false;
			}
			if ((object)this == other)
			{
				return true;
			}
			return string.Equals(KeyValue, other.KeyValue);
		}
		public override bool Equals(object obj)
		{
			return Equals(obj as ValidationKey);
		}
		public override int GetHashCode()
		{
			return KeyValue?.GetHashCode() ?? 0;
		}
	}
}
