/*
 * Holds one-way WPF value converters. One maps a true, false or missing Boolean to one of three
 * configured brushes. The other maps a licensed product to its configured image. Neither converts
 * back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

using Cyvaza.Core.Extensions;
using Cyvaza.Licensing;

namespace Cyvaza.Odin.Controls
{
    public class NullableBooleanToBackgroundConverter : IValueConverter
    {
        /// <summary>
        /// Brush returned when the input is null or unset.
        /// </summary>
        public Brush Default { get; set; }
        public Brush True { get; set; }
        public Brush False { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A binding with no value yet supplies UnsetValue; it falls back to Default, as null
            // does.
            if (value == null || value == DependencyProperty.UnsetValue)
                return Default;

            var propertyType = value.GetType();
            // A bool? that has a value boxes as a plain bool, so in practice this accepts bool.
            // Any other type, such as an int 1, throws rather than being coerced.
            if (propertyType != typeof(bool?) && propertyType != typeof(bool))
                throw new ArgumentException("Type {0} not supported; only Boolean and Nullable<Boolean>.".ToFormat(propertyType));

            var booleanValue = (bool?)value;
            return booleanValue.Value ? this.True : this.False;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ProductToImageConverter : IValueConverter
    {
        public ImageSource Genesis { get; set; }
        public ImageSource FoodPro { get; set; }
        public ImageSource CyvazaPort { get; set; }
        public ImageSource CyvazaSecurity { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value == DependencyProperty.UnsetValue)
            {
                // Null or UnsetValue passes through unchanged, so the binding gets no image.
                return value;
            }
            else
            {
                switch ((LicensedProducts)value)
                {
                    case LicensedProducts.FoodProcessor: return FoodPro;
                    case LicensedProducts.Genesis: return Genesis;
                    case LicensedProducts.Security: return CyvazaSecurity;
                    case LicensedProducts.CyvazaPort: return CyvazaPort;
                    // Products with no case here yield null, so no image is supplied for them.
                    default: return null;
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
