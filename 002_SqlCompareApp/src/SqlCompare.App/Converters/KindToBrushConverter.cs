/*
 * Maps a comparison difference kind to a colour for the results view. It gives either a solid
 * brush or, when the binding parameter is "tint", a translucent version of the same colour for row
 * backgrounds.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using SqlCompare.Core.Comparison;

namespace SqlCompare.App.Converters;

public sealed class KindToBrushConverter : IValueConverter
{
    /// <summary>
    /// The four solid brushes are public so other code can reuse them. Convert recognises them by
    /// reference, so they must stay single shared instances.
    /// </summary>
    public static readonly SolidColorBrush SourceBrush = Freeze(Color.FromRgb(46, 139, 87));
    public static readonly SolidColorBrush TargetBrush = Freeze(Color.FromRgb(192, 57, 43));
    public static readonly SolidColorBrush DifferentBrush = Freeze(Color.FromRgb(210, 154, 0));
    public static readonly SolidColorBrush IdenticalBrush = Freeze(Color.FromRgb(128, 128, 128));

    /// <summary>
    /// Tints reuse the solid RGB with a low alpha. For example, 48 of 255 is about 19% opacity.
    /// </summary>
    private static readonly SolidColorBrush SourceTint = Freeze(Color.FromArgb(48, 46, 139, 87));
    private static readonly SolidColorBrush TargetTint = Freeze(Color.FromArgb(48, 192, 57, 43));
    private static readonly SolidColorBrush DifferentTint = Freeze(Color.FromArgb(56, 210, 154, 0));
    private static readonly SolidColorBrush IdenticalTint = Freeze(Color.FromArgb(38, 128, 128, 128));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var brush = Solid(value);
        // The parameter match ignores case, so "Tint" and "TINT" also select the tinted brushes.
        if (!string.Equals(parameter as string, "tint", StringComparison.OrdinalIgnoreCase))
        {
            return brush;
        }
        // Solid always returns one of the static instances, so reference identity tells which tint
        // to use. Anything unmatched falls through to the identical tint.
        return ReferenceEquals(brush, SourceBrush) ? SourceTint
            : ReferenceEquals(brush, TargetBrush) ? TargetTint
            : ReferenceEquals(brush, DifferentBrush) ? DifferentTint
            : IdenticalTint;
    }

    /// <summary>
    /// Accepts either the DifferenceKind value or its exact display text. Any other value,
    /// including null or a differently cased string, gets the identical grey.
    /// </summary>
    public static SolidColorBrush Solid(object value) => value switch
    {
        DifferenceKind.OnlyInSource => SourceBrush,
        DifferenceKind.OnlyInTarget => TargetBrush,
        DifferenceKind.Different => DifferentBrush,
        string s when s == "Only in source" => SourceBrush,
        string s when s == "Only in target" => TargetBrush,
        string s when s == "Different" => DifferentBrush,
        _ => IdenticalBrush
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();

    /// <summary>
    /// A frozen brush is immutable, so WPF can share it across threads and skip change tracking.
    /// </summary>
    private static SolidColorBrush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
