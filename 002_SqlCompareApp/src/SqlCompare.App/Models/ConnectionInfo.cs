/*
 * Describes one SQL Server endpoint and builds its connection string. The plain password is kept
 * out of JSON, and only ProtectedPassword is serialized. The derived properties drive validation
 * and display.
 */
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;

namespace SqlCompare.App.Models;

public sealed class ConnectionInfo
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public AuthenticationMode Authentication { get; set; }
    public string UserName { get; set; } = "";
    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; }
    public int ConnectTimeout { get; set; } = 15;

    public bool SavePassword { get; set; }

    public string? ProtectedPassword { get; set; }

    [JsonIgnore]
    public string? Password { get; set; }

    [JsonIgnore]
    public bool RequiresCredentials => Authentication is AuthenticationMode.SqlServer or AuthenticationMode.EntraPassword;

    [JsonIgnore]
    public bool RequiresUserName => Authentication is AuthenticationMode.SqlServer or AuthenticationMode.EntraInteractive or AuthenticationMode.EntraPassword;

    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Server) && (!RequiresUserName || !string.IsNullOrWhiteSpace(UserName));

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Server) ? "(not configured)" : Server + (string.IsNullOrWhiteSpace(Database) ? "" : "  ·  " + Database);

    /// <summary>
    /// Any mode not listed, EntraDefault included, shows as the default Entra text.
    /// </summary>
    [JsonIgnore]
    public string AuthenticationDisplay => Authentication switch
    {
        AuthenticationMode.Windows => "Windows authentication",
        AuthenticationMode.SqlServer => "SQL Server authentication (" + UserName + ")",
        AuthenticationMode.EntraInteractive => "Microsoft Entra ID - interactive (" + UserName + ")",
        AuthenticationMode.EntraPassword => "Microsoft Entra ID - password (" + UserName + ")",
        AuthenticationMode.EntraIntegrated => "Microsoft Entra ID - integrated",
        _ => "Microsoft Entra ID - default"
    };

    /// <summary>
    /// Passing false leaves InitialCatalog unset, so the connection uses the login's default
    /// database.
    /// </summary>
    public string BuildConnectionString(bool includeDatabase = true)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = Server.Trim(),
            Encrypt = (SqlConnectionEncryptOption)Encrypt,
            TrustServerCertificate = TrustServerCertificate,
            ConnectTimeout = ConnectTimeout <= 0 ? 15 : ConnectTimeout,
            ApplicationName = "SqlCompare",
            Pooling = true
        };
        // A blank Database sets no catalog even when includeDatabase is true.
        if (includeDatabase && !string.IsNullOrWhiteSpace(Database))
        {
            builder.InitialCatalog = Database.Trim();
        }
        switch (Authentication)
        {
            case AuthenticationMode.Windows:
                builder.IntegratedSecurity = true;
                break;
            case AuthenticationMode.SqlServer:
                builder.UserID = UserName;
                // A null password is sent as empty, so the server rejects the login rather than
                // the builder throwing.
                builder.Password = Password ?? "";
                break;
            case AuthenticationMode.EntraInteractive:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryInteractive;
                builder.UserID = UserName;
                break;
            case AuthenticationMode.EntraPassword:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                builder.UserID = UserName;
                builder.Password = Password ?? "";
                break;
            case AuthenticationMode.EntraIntegrated:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                break;
            case AuthenticationMode.EntraDefault:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryDefault;
                break;
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// This is a shallow copy that includes the in-memory Password and ProtectedPassword.
    /// </summary>
    public ConnectionInfo Clone() => (ConnectionInfo)MemberwiseClone();
}
