/*
 * Extension methods that turn plain numbers into TimeSpan, Centimeters and Kilograms values, e.g.
 * 3.Days() or 180.Centimeters().
 */
using System;

namespace Cyvaza.Core.Units
{
	public static class UnitsExtensions
	{
        /// <summary>
        /// Decimal inputs are cast to double first, so digits beyond double precision are lost
        /// before conversion.
        /// </summary>
        public static TimeSpan Days(this decimal value) { return TimeSpan.FromDays((double) value); }
        public static TimeSpan Days(this double value)  { return TimeSpan.FromDays(value); }
        public static TimeSpan Days(this int value)     { return TimeSpan.FromDays(value); }

        public static Centimeters Centimeters(this double value) { return new Centimeters(value); }
		public static Centimeters Centimeters(this int value)    { return new Centimeters(value); }
		public static Centimeters Centimeters(this decimal value) { return new Centimeters((double)value); }
		/// <summary>
		/// A null input stays null instead of throwing, e.g. ((decimal?)null).Centimeters() returns
		/// null.
		/// </summary>
		public static Centimeters? Centimeters(this decimal? value) { return value.HasValue ? new Centimeters((double)value.Value) : (Centimeters?)null; }

		public static Kilograms Kilograms(this double value) { return new Kilograms(value); }
		public static Kilograms Kilograms(this int value)    { return new Kilograms(value); }
		public static Kilograms Kilograms(this decimal value) { return new Kilograms((double)value); }
		/// <summary>
		/// Same null rule as the nullable Centimeters overload.
		/// </summary>
		public static Kilograms? Kilograms(this decimal? value) { return value.HasValue ? new Kilograms((double)value.Value) : (Kilograms?)null; }
	}
}
