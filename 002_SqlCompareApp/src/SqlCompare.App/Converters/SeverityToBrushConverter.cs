/*
 * Converters that style an info bar by its severity. One gives a translucent background brush and
 * the other gives a matching icon.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Wpf.Ui.Controls;
using InfoBarSeverity = Wpf.Ui.Controls.InfoBarSeverity;

namespace SqlCompare.App.Converters;

public sealed class SeverityToBrushConverter : IValueConverter
{
    /// <summary>
    /// These are translucent backgrounds. Alpha 0x33 is 51 of 255, about 20%, while the warning
    /// uses 0x40, about 25%.
    /// </summary>
    private static readonly SolidColorBrush Info = Freeze(Color.FromArgb(0x33, 0x00, 0x78, 0xD4));
    private static readonly SolidColorBrush Success = Freeze(Color.FromArgb(0x33, 0x2E, 0x8B, 0x57));
    private static readonly SolidColorBrush Warning = Freeze(Color.FromArgb(0x40, 0xD2, 0x9A, 0x00));
    private static readonly SolidColorBrush Error = Freeze(Color.FromArgb(0x33, 0xC0, 0x39, 0x2B));

    /// <summary>
    /// Null, a non-severity value or an unlisted severity all fall back to the informational
    /// colour.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is InfoBarSeverity s
        ? s switch
        {
            InfoBarSeverity.Informational => Info,
            InfoBarSeverity.Success => Success,
            InfoBarSeverity.Warning => Warning,
            InfoBarSeverity.Error => Error,
            _ => Info
        }
        : Info;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();

    /// <summary>
    /// Freezing makes the shared static brushes immutable and usable from any thread.
    /// </summary>
    private static SolidColorBrush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}

/// <summary>
/// Picks the icon that matches the severity colour chosen above.
/// </summary>
public sealed class SeverityToSymbolConverter : IValueConverter
{
    /// <summary>
    /// Any non-severity or unknown input shows the info icon, as the brush converter does.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is InfoBarSeverity s
        ? s switch
        {
            InfoBarSeverity.Informational => SymbolRegular.Info24,
            InfoBarSeverity.Success => SymbolRegular.CheckmarkCircle24,
            InfoBarSeverity.Warning => SymbolRegular.Warning24,
            InfoBarSeverity.Error => SymbolRegular.ErrorCircle24,
            _ => SymbolRegular.Info24
        }
        : SymbolRegular.Info24;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
