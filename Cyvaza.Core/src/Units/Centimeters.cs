/*
 * Wraps a length in centimeters as a double so that lengths get their own type, with arithmetic,
 * comparison, formatting and conversion to feet, inches and meters. Every operator and property
 * works on the single _value field and returns a new value without mutating anything. The implicit
 * conversion to double lets a Centimeters take part in plain double arithmetic, which
 * MetersAndCentimeters relies on, while conversions into the type are explicit.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyvaza.Core.Units
{
	[StructLayout(LayoutKind.Sequential)]
	[Serializable]
	public struct Centimeters : IEquatable<Centimeters>, IComparable<Centimeters>, IFormattable, IConvertible
	{
		public const string Abbreviation = "cm";

		/// <summary>
		/// FeetPerCentimeter is the reciprocal of this constant, and InchesPerCentimeter equals
		/// twelve times FeetPerCentimeter to within rounding, so feet and inches derived here agree
		/// with FromFeet and FromInches.
		/// </summary>
		private const double CentimetersPerFoot = 30.48006096012192;
		private const double FeetPerCentimeter = 0.032808333333333335;
		private const double InchesPerCentimeter = 0.39370000000000005;

		private readonly double _value;
        public Centimeters(double value) { _value = value; }

		public double TotalFeet
		{
			get
			{
				return FeetPerCentimeter*_value;
			}
		}

		public double TotalInches
		{
			get
			{
				return _value*InchesPerCentimeter;
			}
		}

		/// <summary>
		/// Whole feet are truncated toward zero, and the remainder is converted back to centimeters
		/// before becoming inches. E.g. 100 cm gives 3 feet, leaving 100 - 91.44018288 = 8.55981712
		/// cm, about 3.37 inches. A negative length gives both parts negative.
		/// </summary>
		public Tuple<int, double> FeetAndInches
		{
			get
			{
				var feet = (int) TotalFeet;
				var remainingCentimeters = this - FromFeet(feet);
				var inches = remainingCentimeters._value*InchesPerCentimeter;
				return Tuple.Create(feet, inches);
			}
		}

		public Tuple<int, Centimeters> MetersAndCentimeters
		{
			get
			{
				// The int cast truncates toward zero, e.g. 250 cm gives 2 meters.
				var meters = (int) (_value/100.0);
				// No Centimeters-minus-int operator exists, so this converts implicitly to double,
				// subtracts in double and casts the result back, giving 50 cm for 250 cm.
				var centimeters = (Centimeters) (this - meters*100);
				return Tuple.Create(meters, centimeters);
			}
		}

		public static explicit operator Centimeters(double value)
		{
			return new Centimeters(value);
		}

		public static explicit operator Centimeters(decimal value)
		{
			return new Centimeters((double)value);
		}

		/// <summary>
		/// Throws OverflowException when the value is NaN, infinite or outside the decimal range,
		/// as the double-to-decimal cast does.
		/// </summary>
		public static explicit operator decimal(Centimeters value)
		{
			return (decimal)value._value;
		}

		public static implicit operator double(Centimeters value)
		{
			return value._value;
		}

		public static bool operator >(Centimeters l, Centimeters r)
		{
			return l._value > r._value;
		}

		public static bool operator <(Centimeters l, Centimeters r)
		{
			return l._value < r._value;
		}

		public static bool operator >=(Centimeters l, Centimeters r)
		{
			return l._value >= r._value;
		}

		public static bool operator <=(Centimeters l, Centimeters r)
		{
			return l._value <= r._value;
		}

		/// <summary>
		/// Uses double ==, so a NaN length is not equal to itself here, while Equals uses
		/// double.Equals, which treats NaN as equal to NaN.
		/// </summary>
		public static bool operator ==(Centimeters l, Centimeters r)
		{
			return l._value == r._value;
		}

		public static bool operator !=(Centimeters l, Centimeters r)
		{
			return !(l._value == r._value);
		}

		public static Centimeters operator +(Centimeters l, Centimeters r)
		{
			return new Centimeters(l._value + r._value);
		}

		public static Centimeters operator -(Centimeters l, Centimeters r)
		{
			return new Centimeters(l._value - r._value);
		}

		public static Centimeters operator -(Centimeters value)
		{
			return new Centimeters(-value._value);
		}

		public static Centimeters operator *(Centimeters l, double r)
		{
			return new Centimeters(l._value*r);
		}

		public static Centimeters operator *(double l, Centimeters r)
		{
			return new Centimeters(l*r._value);
		}

		/// <summary>
		/// Dividing by zero follows double rules and yields an infinity or NaN rather than
		/// throwing.
		/// </summary>
		public static Centimeters operator /(Centimeters l, double r)
		{
			return new Centimeters(l._value/r);
		}

		public static Centimeters FromFeet(double feet)
		{
			return new Centimeters(feet*CentimetersPerFoot);
		}

		public static Centimeters FromInches(double inches)
		{
			// Goes through feet, so 12 inches gives exactly CentimetersPerFoot.
			return FromFeet(inches/12);
		}

		public static Centimeters FromMeters(double meters)
		{
			return new Centimeters(meters*100);
		}

		public int CompareTo(Centimeters other)
		{
			// double.CompareTo sorts NaN before every other value, in line with Equals rather than
			// with the < and > operators.
			return _value.CompareTo(other._value);
		}

		public bool Equals(Centimeters other)
		{
			return _value.Equals(other._value);
		}

		public override bool Equals(object other)
		{
			if (!(other is Centimeters))
				return false;
			return Equals((Centimeters) other);
		}

		public override int GetHashCode()
		{
			// Hashing the double agrees with Equals, including for NaN.
			return _value.GetHashCode();
		}

		public string ToString(string format, IFormatProvider formatProvider)
		{
			return _value.ToString(format, formatProvider);
		}

		public override string ToString()
		{
			// Formats with the current culture and no space, e.g. 2.5 gives 2.5cm; the
			// IFormattable overload above prints the number without the abbreviation.
			return _value + Abbreviation;
		}

		public bool IsCloseTo(Centimeters other, Centimeters delta)
		{
			// The sign of delta is ignored, e.g. 10 and 10.4 with delta -0.5 count as close.
			return System.Math.Abs(_value - other._value) <= System.Math.Abs(delta._value);
		}

		#region Explicit IConvertible

		/// <summary>
		/// Reports Object while every conversion below forwards to the double, so Convert calls
		/// behave as for the raw number, including the InvalidCastException a double gives for
		/// ToChar and ToDateTime.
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
