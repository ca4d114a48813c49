using System;
using System.Globalization;
using System.Windows.Data;
using Jaldalix.CarefitPro.Common.Models;

namespace Jaldalix.CarefitPro.Common.Converters
{
    /// <summary>
    /// Represents a converter that converts between StateEnum values and boolean values. 
    /// </summary>
    public class BooleanToStateConverter : IValueConverter
    {
        /// <summary>
        /// Converts a System.Boolean value into a StateEnum value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. 
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-boolean value throws here; only a boolean binding source is expected.
            return ((bool)value ? StateEnum.Ok : StateEnum.Error);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; binding back from a state value is not supported.
            throw new NotSupportedException();
        }
    }
}
