/*
 * WPF user control code-behind whose constructor builds its element tree from the XAML markup.
 */
using System.Windows.Controls;

namespace SqlCompare.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
