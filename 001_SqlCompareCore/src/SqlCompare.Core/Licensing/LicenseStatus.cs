namespace SqlCompare.Core.Licensing;

/// <summary>
/// The licensing state; Unverified pairs with UnverifiedGraceDays in LicenseConstants.
/// </summary>
public enum LicenseStatus
{
    Trial,
    TrialExpired,
    Licensed,
    Expired,
    Deactivated,
    Invalid,
    /// <summary>In online-verification mode, no verification has succeeded within the unverified grace period.</summary>
    Unverified,
    Tampered
}
