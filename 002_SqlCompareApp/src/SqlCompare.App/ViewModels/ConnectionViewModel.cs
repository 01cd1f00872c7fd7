using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.SqlClient;
using SqlCompare.App.Models;

namespace SqlCompare.App.ViewModels;

/// <summary>View model for one side of a compare - the editable parameters plus a connection test.</summary>
public partial class ConnectionViewModel : ObservableObject
{
    /// <summary>Options of the authentication dropdown, in display order.</summary>
    public static readonly IReadOnlyList<AuthenticationOption> AuthenticationModes = new[]
    {
        new AuthenticationOption(AuthenticationMode.Windows, "Windows authentication"),
        new AuthenticationOption(AuthenticationMode.SqlServer, "SQL Server authentication"),
        new AuthenticationOption(AuthenticationMode.EntraInteractive, "Microsoft Entra ID - interactive (MFA)"),
        new AuthenticationOption(AuthenticationMode.EntraPassword, "Microsoft Entra ID - password"),
        new AuthenticationOption(AuthenticationMode.EntraIntegrated, "Microsoft Entra ID - integrated"),
        new AuthenticationOption(AuthenticationMode.EntraDefault, "Microsoft Entra ID - default credential"),
    };

    private readonly Action<SavedConnection> _forget;

    /// <summary>Recently used server names.</summary>
    public ObservableCollection<string> RecentServers { get; }

    /// <summary>Connections previously used for compares.</summary>
    public ObservableCollection<SavedConnection> SavedConnections { get; }

    /// <summary>Whether any connection is saved, for the saved-connections list placeholder.</summary>
    public bool HasSavedConnections => SavedConnections.Count > 0;

    /// <summary>Whether a saved connection is selected in the list.</summary>
    public bool HasSelectedSaved => SelectedSaved is not null;

    /// <summary>The saved connection shown in the list; selecting one fills the fields below and clears the results.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedSaved))]
    [NotifyCanExecuteChangedFor(nameof(RemoveSavedCommand))]
    private SavedConnection? _selectedSaved;

    /// <summary>Whether the fields are being filled from the selected saved connection (keeps it selected while its fields update).</summary>
    private bool _applyingSaved;

    /// <summary>The server name or address.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTest))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private string _server;

    /// <summary>The selected authentication mode.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUserName), nameof(ShowPassword), nameof(CanTest))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private AuthenticationOption _authentication;

    /// <summary>The login or account name.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTest))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private string _userName;

    /// <summary>The password, for modes that use one.</summary>
    [ObservableProperty]
    private string _password;

    /// <summary>Whether the password is remembered with the connection.</summary>
    [ObservableProperty]
    private bool _savePassword;

    /// <summary>The selected database.</summary>
    [ObservableProperty]
    private string _database;

    /// <summary>Whether the connection is encrypted.</summary>
    [ObservableProperty]
    private bool _encrypt;

    /// <summary>Whether the server certificate is trusted without validation.</summary>
    [ObservableProperty]
    private bool _trustServerCertificate;

    /// <summary>The connect timeout in seconds.</summary>
    [ObservableProperty]
    private int _connectTimeout;

    /// <summary>The message from the last test or database load.</summary>
    [ObservableProperty]
    private string? _testResult;

    /// <summary>Whether the last test or database load succeeded; null while none is known.</summary>
    [ObservableProperty]
    private bool? _testSucceeded;

    /// <summary>Whether a test or database load is running.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTest))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private bool _isBusy;

    /// <summary>Databases reported by the server, for the database selector.</summary>
    public ObservableCollection<string> Databases { get; } = [];

    /// <summary>Creates the view model from connection info plus the shared lists.</summary>
    /// <param name="info">The initial connection values.</param>
    /// <param name="requiresDatabase">Whether this window also picks a database.</param>
    /// <param name="recentServers">Recently used server names.</param>
    /// <param name="savedConnections">Connections remembered for compares.</param>
    /// <param name="forget">Removes a connection from the shared store.</param>
    public ConnectionViewModel(ConnectionInfo info, bool requiresDatabase, IEnumerable<string> recentServers, IEnumerable<SavedConnection> savedConnections, Action<SavedConnection> forget)
    {
        RequiresDatabase = requiresDatabase;
        RecentServers = new ObservableCollection<string>(recentServers);
        SavedConnections = new ObservableCollection<SavedConnection>(savedConnections);
        _forget = forget;
        _server = info.Server;
        // Throws if the mode has no entry in AuthenticationModes, so every AuthenticationMode must
        // be listed there.
        _authentication = AuthenticationModes.First(a => a.Mode == info.Authentication);
        _userName = info.UserName;
        _password = info.Password ?? "";
        _savePassword = info.SavePassword;
        _database = info.Database;
        _encrypt = info.Encrypt;
        _trustServerCertificate = info.TrustServerCertificate;
        _connectTimeout = info.ConnectTimeout;
        // Seeds the selector with the current database so it shows before any load.
        if (!string.IsNullOrEmpty(info.Database))
        {
            Databases.Add(info.Database);
        }

        // Assigned to the field so OnSelectedSavedChanged does not run and refill the fields
        // during construction. A saved entry is preselected only for configured info that one of
        // them matches.
        _selectedSaved = info.IsConfigured ? SavedConnections.FirstOrDefault(c => c.Matches(info)) : null;
    }

    /// <summary>Whether this window also picks a database (otherwise the database selector is hidden).</summary>
    public bool RequiresDatabase { get; }

    /// <summary>Whether the user name box applies to the selected authentication mode.</summary>
    public bool ShowUserName => Authentication.Mode is AuthenticationMode.SqlServer or AuthenticationMode.EntraInteractive or AuthenticationMode.EntraPassword;

    /// <summary>Whether the password box applies to the selected authentication mode.</summary>
    public bool ShowPassword => Authentication.Mode is AuthenticationMode.SqlServer or AuthenticationMode.EntraPassword;

    /// <summary>Whether the entered values are complete enough to test the connection.</summary>
    public bool CanTest => !IsBusy
        && !string.IsNullOrWhiteSpace(Server)
        && (!ShowUserName || !string.IsNullOrWhiteSpace(UserName));

    /// <summary>The values entered so far, as connection info.</summary>
    public ConnectionInfo ToInfo()
    {
        // Drops what the mode does not use: Password is null and SavePassword false unless a
        // password box is shown. Database is empty when the window picks none. A timeout of 0 or
        // less becomes 15, e.g. 0 gives 15 and 30 stays 30.
        return new ConnectionInfo
        {
            Server = Server.Trim(),
            Authentication = Authentication.Mode,
            UserName = UserName.Trim(),
            Password = ShowPassword ? Password : null,
            SavePassword = SavePassword && ShowPassword,
            Database = RequiresDatabase ? Database.Trim() : "",
            Encrypt = Encrypt,
            TrustServerCertificate = TrustServerCertificate,
            ConnectTimeout = ConnectTimeout <= 0 ? 15 : ConnectTimeout,
        };
    }

    [RelayCommand(CanExecute = nameof(HasSelectedSaved))]
    private void RemoveSaved()
    {
        if (SelectedSaved is not { } saved)
        {
            return;
        }

        // Removes the entry locally and then from the shared store. HasSavedConnections is
        // computed, so its change is raised by hand.
        SavedConnections.Remove(saved);
        _forget(saved);
        SelectedSaved = null;
        OnPropertyChanged(nameof(HasSavedConnections));
    }

    partial void OnSelectedSavedChanged(SavedConnection? value)
    {
        if (value is null)
        {
            return;
        }

        ConnectionInfo info = value.ToInfo();
        // Set before the assignments below, whose change handlers would otherwise clear
        // SelectedSaved partway through. The finally block resets it even if filling throws.
        _applyingSaved = true;
        try
        {
            Server = info.Server;
            Authentication = AuthenticationModes.First(a => a.Mode == info.Authentication);
            UserName = info.UserName;
            Password = info.Password ?? "";
            SavePassword = info.SavePassword;
            // The saved database is applied only when this window picks one. It is inserted at the
            // front if the list lacks it, so the selector can show it.
            if (RequiresDatabase && !string.IsNullOrEmpty(info.Database))
            {
                if (!Databases.Contains(info.Database))
                {
                    Databases.Insert(0, info.Database);
                }

                Database = info.Database;
            }

            Encrypt = info.Encrypt;
            TrustServerCertificate = info.TrustServerCertificate;
            ConnectTimeout = info.ConnectTimeout;
        }
        finally
        {
            _applyingSaved = false;
        }

        // The results belong to the previous connection.
        TestSucceeded = null;
        TestResult = null;
    }

    /// <summary>
    /// Only server, authentication, user name and database edits deselect the saved connection;
    /// password and other option changes keep it selected.
    /// </summary>
    partial void OnServerChanged(string value) => DeselectSavedIfEdited();

    partial void OnAuthenticationChanged(AuthenticationOption value) => DeselectSavedIfEdited();

    partial void OnUserNameChanged(string value) => DeselectSavedIfEdited();

    partial void OnDatabaseChanged(string value) => DeselectSavedIfEdited();

    private void DeselectSavedIfEdited()
    {
        if (!_applyingSaved && SelectedSaved is not null)
        {
            // This re-enters OnSelectedSavedChanged with null, which returns early, so the last
            // results stay shown.
            SelectedSaved = null;
        }
    }

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task TestConnectionAsync()
    {
        // Busy makes CanTest false, which disables both commands until the finally block clears
        // it.
        IsBusy = true;
        TestSucceeded = null;
        TestResult = "Connecting…";
        try
        {
            ConnectionInfo info = ToInfo();
            await using var conn = new SqlConnection(info.BuildConnectionString(true));
            await conn.OpenAsync();
            await using var cmd = new SqlCommand("SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')), CONVERT(nvarchar(128), SERVERPROPERTY('Edition')), DB_NAME()", conn);
            await using SqlDataReader reader = await cmd.ExecuteReaderAsync();
            // A SELECT without FROM returns exactly one row, so the result of ReadAsync is not
            // checked.
            await reader.ReadAsync();
            TestSucceeded = true;
            TestResult = $"Connected to SQL Server {reader.GetString(0)} ({reader.GetString(1)}), database {reader.GetString(2)}.";
        }
        catch (Exception ex)
        {
            TestSucceeded = false;
            TestResult = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task LoadDatabasesAsync()
    {
        IsBusy = true;
        try
        {
            ConnectionInfo info = ToInfo();
            await using var conn = new SqlConnection(info.BuildConnectionString(false));
            await conn.OpenAsync();
            // state = 0 keeps only online databases. database_id 1 to 4 are the system databases,
            // listed after the user databases; each group is sorted by name.
            await using var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE state = 0 ORDER BY CASE WHEN database_id <= 4 THEN 1 ELSE 0 END, name", conn);
            await using SqlDataReader reader = await cmd.ExecuteReaderAsync();

            // Captured before the list is rebuilt so the chosen name survives the refill.
            string? current = Database;
            Databases.Clear();
            while (await reader.ReadAsync())
            {
                Databases.Add(reader.GetString(0));
            }

            // A selected database the server did not list, such as one that is offline, is kept at
            // the front rather than lost.
            if (!string.IsNullOrEmpty(current) && !Databases.Contains(current))
            {
                Databases.Insert(0, current);
            }

            // Reassigned after the refill in case the selector dropped the value while the list
            // was empty.
            Database = current;
            TestSucceeded = true;
            // The count includes a kept database the server did not list: 3 listed plus 1 kept
            // gives "4 database(s) loaded."
            TestResult = $"{Databases.Count} database(s) loaded.";
        }
        catch (Exception ex)
        {
            TestSucceeded = false;
            TestResult = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
