using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Jaldalix.CarefitPro.Common.Converters
{
    /// <summary>
    /// Inversion of the BooleanToVisibilityConverter
    /// </summary>
    public class BooleanToVisibilityInverseConverter : IValueConverter
    {
        private readonly BooleanToVisibilityConverter _converter = new BooleanToVisibilityConverter();

        /// <summary>
        /// Reverses boolean value in calling BooleanToVisibilityConverter
        /// </summary>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Boolean bool_value;

            // Parsing the string form accepts a bool or the text "True"/"False". Anything else,
            // including null or a parse failure, counts as false and so gives Visible.
            Boolean.TryParse(value?.ToString(), out bool_value);

            return _converter.Convert(!bool_value, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws if the inner converter returns null or a non-boolean value.
            return !(bool)_converter.ConvertBack(value, targetType, parameter, culture);
        }
    }
}
