/*
 * Persisted form of a connection used in recent and saved lists. It converts to and from
 * ConnectionInfo, and the password exists only in protected form via CredentialProtector.
 */
using System.Text.Json.Serialization;
using SqlCompare.App.Services;

namespace SqlCompare.App.Models;

public sealed class SavedConnection
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public AuthenticationMode Authentication { get; set; }
    public string UserName { get; set; } = "";
    public string? ProtectedPassword { get; set; }
    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; }
    public int ConnectTimeout { get; set; } = 15;
    public DateTime LastUsed { get; set; }

    [JsonIgnore]
    public bool HasPassword => !string.IsNullOrEmpty(ProtectedPassword);

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Database) ? Server : Server + "  ·  " + Database;

    [JsonIgnore]
    public string Detail
    {
        get
        {
            // A temporary ConnectionInfo is built here just to reuse its authentication text.
            var auth = new ConnectionInfo { Authentication = Authentication, UserName = UserName }.AuthenticationDisplay;
            return auth + (HasPassword ? ", password saved" : "");
        }
    }

    /// <summary>
    /// Identity for deduplication: server, database, mode and user, ignoring case and surrounding
    /// spaces. Encryption, timeout and password are not compared.
    /// </summary>
    public bool Matches(ConnectionInfo info) =>
        Same(Server, info.Server)
        && Same(Database, info.Database)
        && Authentication == info.Authentication
        && Same(UserName, info.UserName);

    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Values are trimmed and LastUsed is stamped with local time. A password is protected only
    /// when the user chose to save it, the mode sends one, and it is non-empty.
    /// </summary>
    public static SavedConnection From(ConnectionInfo info) => new()
    {
        Server = info.Server.Trim(),
        Database = info.Database.Trim(),
        Authentication = info.Authentication,
        UserName = info.UserName.Trim(),
        ProtectedPassword = info.SavePassword && info.RequiresCredentials && !string.IsNullOrEmpty(info.Password)
            ? CredentialProtector.Protect(info.Password)
            : null,
        Encrypt = info.Encrypt,
        TrustServerCertificate = info.TrustServerCertificate,
        ConnectTimeout = info.ConnectTimeout,
        LastUsed = DateTime.Now
    };

    /// <summary>
    /// SavePassword mirrors HasPassword, so saving this again keeps the stored password.
    /// </summary>
    public ConnectionInfo ToInfo() => new()
    {
        Server = Server,
        Database = Database,
        Authentication = Authentication,
        UserName = UserName,
        Password = HasPassword ? CredentialProtector.Unprotect(ProtectedPassword!) : null,
        SavePassword = HasPassword,
        Encrypt = Encrypt,
        TrustServerCertificate = TrustServerCertificate,
        ConnectTimeout = ConnectTimeout
    };
}
