using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SqlCompare.App.Models;
using SqlCompare.App.ViewModels;
using Wpf.Ui.Controls;

namespace SqlCompare.App.Views;

public partial class ConnectionDialog : FluentWindow
{
    private ConnectionDialog(ConnectionViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    public ConnectionViewModel ViewModel => (ConnectionViewModel)DataContext;

    /// <summary>
    /// Shows the dialog pre-filled from <paramref name="current"/>.
    /// Returns the resulting <see cref="ConnectionInfo"/>, or null if cancelled.
    /// </summary>
    public static Task<ConnectionInfo?> ShowAsync(
        Window owner,
        ConnectionInfo current,
        bool requiresDatabase,
        MainViewModel main,
        bool isSource)
    {
        var settings = main.Settings;
        // Saved connections are only offered when the user opted in to
        // remembering them.
        var servers = settings.RecentServers;
        var saved = settings.RememberConnections ? settings.SavedConnections : [];

        // Unconfigured: prefill the last connection used on this side.
        // Once configured we always show what's been committed.
        ConnectionInfo prefill;
        if (!current.IsConfigured)
        {
            prefill = main.LastConnection(isSource) ?? current.Clone();
        }
        else
        {
            prefill = current.Clone();
        }

        var vm = new ConnectionViewModel(prefill, requiresDatabase, servers, saved, main.ForgetConnection);
        var dialog = new ConnectionDialog(vm) { Owner = owner };
        var result = dialog.ShowDialog();
        return Task.FromResult(result == true ? vm.ToInfo() : null);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
