/*
 * Two-way boolean negation for bindings.
 */
using System.Globalization;
using System.Windows.Data;

namespace SqlCompare.App.Converters;

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// A non-bool value, including null, gives true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b ? !b : true;

    /// <summary>
    /// A non-bool value gives false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b ? !b : false;
}
