namespace SqlCompare.Core.Licensing;

/// <summary>
/// Shared licensing values; every duration here is in whole days.
/// </summary>
public static class LicenseConstants
{
    public const string ProductName = "SqlCompare";

    public const string DefaultServiceUrl = "https://licensing.example/api";

    public const string PurchaseUrl = "https://shop.example/sqlcompare";

    /// <summary>
    /// Trial length and offline grace are both 30 but are separate constants, so change each on its
    /// own.
    /// </summary>
    public const int TrialDays = 30;

    /// <summary>How long a previously verified license may keep working offline.</summary>
    public const int OfflineGraceDays = 30;

    /// <summary>How long a license may go unverifiable (never confirmed online) before use is blocked.</summary>
    public const int UnverifiedGraceDays = 3;

    /// <summary>Start warning this many days before expiry.</summary>
    public const int ExpiryWarningDays = 7;
}
