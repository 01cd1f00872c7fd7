/*
 * WPF user control code-behind whose constructor loads its element tree from the XAML markup.
 */
using System.Windows.Controls;

namespace SqlCompare.App.Views;

public partial class StartView : UserControl
{
    public StartView()
    {
        InitializeComponent();
    }
}
