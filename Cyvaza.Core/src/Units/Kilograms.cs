/*
 * Wraps a mass in kilograms as a double, giving masses their own type with arithmetic, comparison,
 * formatting and conversion to and from pounds and stones. All operations read the single _value
 * field and return new values. Values convert implicitly to double but only explicitly from double
 * or decimal, so a bare number cannot be passed where a Kilograms is expected.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyvaza.Core.Units
{
	[StructLayout(LayoutKind.Sequential)]
	[Serializable]
	public struct Kilograms : IEquatable<Kilograms>, IComparable<Kilograms>, IFormattable, IConvertible
	{
		public const string Abbreviation = "kg";

		/// <summary>
		/// Each inverse constant is computed at compile time from its forward one, so FromPounds
		/// followed by Pounds returns the input up to double rounding; StonesPerKilogram equals
		/// PoundsPerKilogram divided by 14 to the digits given.
		/// </summary>
		private const double PoundsPerKilogram = 2.20462262;
		private const double KilogramsPerPound = 1/PoundsPerKilogram;
		private const double StonesPerKilogram = 0.157473044;
		private const double KilogramsPerStone = 1/StonesPerKilogram;

		private readonly double _value;
        public Kilograms(double value) { _value = value; }

		public double Pounds
		{
			// E.g. 70 kg gives 154.3235834 pounds.
			get { return _value*PoundsPerKilogram; }
		}

		public double Stones
		{
			// E.g. 70 kg gives 11.02311308 stones, which is 154.3235834 / 14.
			get { return _value*StonesPerKilogram; }
		}

		public static explicit operator Kilograms(double value)
		{
			return new Kilograms(value);
		}

		public static explicit operator Kilograms(decimal value)
		{
			return new Kilograms((double)value);
		}

		public static explicit operator decimal(Kilograms value)
		{
			// Throws OverflowException for NaN, infinities or values outside the decimal range.
			return (decimal)value._value;
		}

		public static implicit operator double(Kilograms value)
		{
			// Because this is implicit, Kilograms + 5.0 runs in double and yields a double, since
			// only * and / take a plain number and return Kilograms.
			return value._value;
		}

		public static bool operator >(Kilograms l, Kilograms r)
		{
			return l._value > r._value;
		}

		public static bool operator <(Kilograms l, Kilograms r)
		{
			return l._value < r._value;
		}

		public static bool operator >=(Kilograms l, Kilograms r)
		{
			return l._value >= r._value;
		}

		public static bool operator <=(Kilograms l, Kilograms r)
		{
			return l._value <= r._value;
		}

		public static bool operator ==(Kilograms l, Kilograms r)
		{
			// double == is false for NaN against itself, unlike Equals, which uses double.Equals.
			return l._value == r._value;
		}

		public static bool operator !=(Kilograms l, Kilograms r)
		{
			return !(l._value == r._value);
		}

		public static Kilograms operator +(Kilograms l, Kilograms r)
		{
			return new Kilograms(l._value + r._value);
		}

		public static Kilograms operator -(Kilograms l, Kilograms r)
		{
			return new Kilograms(l._value - r._value);
		}

		public static Kilograms operator -(Kilograms value)
		{
			return new Kilograms(-value._value);
		}

		public static Kilograms operator *(Kilograms l, double r)
		{
			return new Kilograms(l._value*r);
		}

		public static Kilograms operator *(double l, Kilograms r)
		{
			return new Kilograms(l*r._value);
		}

		public static Kilograms operator /(Kilograms l, double r)
		{
			// Division by zero yields infinity or NaN without throwing.
			return new Kilograms(l._value/r);
		}

		public static Kilograms FromPounds(double pounds)
		{
			// Multiplies by the reciprocal, so FromPounds(2.20462262) gives 1 kg up to rounding.
			return new Kilograms(pounds*KilogramsPerPound);
		}

		public static Kilograms FromStones(double stones)
		{
			return new Kilograms(stones*KilogramsPerStone);
		}

		public int CompareTo(Kilograms other)
		{
			// Orders NaN below all other values, matching Equals and GetHashCode rather than the
			// comparison operators.
			return _value.CompareTo(other._value);
		}

		public bool Equals(Kilograms other)
		{
			return _value.Equals(other._value);
		}

		public override bool Equals(object other)
		{
			if (!(other is Kilograms))
				return false;
			return Equals((Kilograms) other);
		}

		public override int GetHashCode()
		{
			return _value.GetHashCode();
		}

		public string ToString(string format, IFormatProvider formatProvider)
		{
			return _value.ToString(format, formatProvider);
		}

		public override string ToString()
		{
			// Current-culture number followed directly by kg, e.g. 3.5kg; the IFormattable
			// overload omits the unit.
			return _value + Abbreviation;
		}

		public bool IsCloseTo(Kilograms other, Kilograms delta)
		{
			// Compares against the absolute delta, so a negative tolerance behaves like its
			// positive counterpart.
			return System.Math.Abs(_value - other._value) <= System.Math.Abs(delta._value);
		}

		#region Explicit IConvertible

		/// <summary>
		/// Each IConvertible member delegates to the underlying double while the type code says
		/// Object, so Convert.ToInt32 on 2.5 kg rounds the way the double does, to 2.
		/// </summary>
		TypeCode IConvertible.GetTypeCode()
		{
			return TypeCode.Object;
		}

		bool IConvertible.ToBoolean(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToBoolean(provider);
		}

		char IConvertible.ToChar(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToChar(provider);
		}

		sbyte IConvertible.ToSByte(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToSByte(provider);
		}

		byte IConvertible.ToByte(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToByte(provider);
		}

		short IConvertible.ToInt16(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToInt16(provider);
		}

		ushort IConvertible.ToUInt16(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToUInt16(provider);
		}

		int IConvertible.ToInt32(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToInt32(provider);
		}

		uint IConvertible.ToUInt32(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToUInt32(provider);
		}

		long IConvertible.ToInt64(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToInt64(provider);
		}

		ulong IConvertible.ToUInt64(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToUInt64(provider);
		}

		float IConvertible.ToSingle(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToSingle(provider);
		}

		double IConvertible.ToDouble(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToDouble(provider);
		}

		decimal IConvertible.ToDecimal(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToDecimal(provider);
		}

		DateTime IConvertible.ToDateTime(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToDateTime(provider);
		}

		string IConvertible.ToString(IFormatProvider provider)
		{
			return ((IConvertible) _value).ToString(provider);
		}

		object IConvertible.ToType(Type conversionType, IFormatProvider provider)
		{
			return ((IConvertible) _value).ToType(conversionType, provider);
		}       
		#endregion
    }
}
