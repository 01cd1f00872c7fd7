/*
 * Multi-binding converter that turns a group's expanded state into either row visibility or a
 * header chevron. It takes the group name from the first bound value and asks the ResultsViewModel
 * in the third value whether that group is expanded.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SqlCompare.App.ViewModels;
using Wpf.Ui.Controls;

namespace SqlCompare.App.Converters;

public sealed class GroupStateConverter : IMultiValueConverter
{
    /// <summary>"Visibility" (rows) or "Symbol" (header chevron).</summary>
    public string Mode { get; set; } = "Visibility";

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var name = values.Length == 0 ? "" : values[0]?.ToString() ?? "";
        var model = values.Length > 2 ? values[2] as ResultsViewModel : null;
        // A missing or differently typed model counts as expanded, so rows show and the chevron
        // points down.
        var expanded = model?.IsGroupExpanded(name) ?? true;

        // Only the exact string "Symbol" selects chevrons; any other Mode value yields a
        // Visibility.
        if (Mode == "Symbol")
        {
            return expanded ? SymbolRegular.ChevronDown16 : SymbolRegular.ChevronRight16;
        }
        return expanded ? Visibility.Visible : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
