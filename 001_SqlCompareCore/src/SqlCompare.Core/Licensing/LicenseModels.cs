using System.Text.Json.Serialization;

namespace SqlCompare.Core.Licensing;

/// <summary>Persisted licensing state (JSON). <see cref="LicenseManager"/> owns one instance and saves it on every change.</summary>
public sealed partial class LicenseState
{
	/// <summary>
	/// Whitespace counts as no key (see HasKey).
	/// </summary>
	public string? LicenseKey { get; set; }
	/// <summary>
	/// Starts the three-day grace period for a key that has never been verified.
	/// </summary>
	public DateTime? KeyEnteredUtc { get; set; }
	/// <summary>The name the license service reports back on a validation.</summary>
	public string? LicensedTo { get; set; }
	/// <summary>The license's expiry date as reported by the service.</summary>
	public DateTime? ExpiresUtc { get; set; }
	/// <summary>Numeric <c>license_status</c> from <c>ValidateLicense</c>: 1 Active, 2 Inactive, anything else invalid.</summary>
	public int ServiceStatus { get; set; }
	/// <summary>
	/// Holds either the service's message or the last transport error, shown in parentheses by
	/// StatusText.
	/// </summary>
	public string? Message { get; set; }
	/// <summary>Last time the service answered; null until then.</summary>
	public DateTime? LastValidatedUtc { get; set; }
	/// <summary>
	/// Updated on every attempt, including failed ones. Evaluate does not read it.
	/// </summary>
	public DateTime? LastAttemptUtc { get; set; }
	/// <summary>Random key written when the trial started; checksum algorithm in <see cref="LicenseManager.ComputeTrialChecksum"/>.</summary>
	public string? TrialKey { get; set; }
	/// <summary>
	/// Together with TrialKey this decides HasTrial. It is also hashed into the checksum.
	/// </summary>
	public DateTime? TrialExpiresUtc { get; set; }
	public string? TrialChecksum { get; set; }
	/// <summary>
	/// Incremented by RegisterStart and not used by Evaluate.
	/// </summary>
	public int StartCount { get; set; }
	/// <summary>Starts bound to <see cref="Environment.MachineName"/>: a trial cannot move to another PC.</summary>
	public string MachineName { get; set; } = Environment.MachineName;
	/// <summary>Whether a license key has been entered.</summary>
	[JsonIgnore]
	public bool HasKey => !string.IsNullOrWhiteSpace(LicenseKey);
	/// <summary>Whether the trial has been started.</summary>
	[JsonIgnore]
	public bool HasTrial => !string.IsNullOrWhiteSpace(TrialKey) && TrialExpiresUtc != null;
}

/// <summary>The license service's answer to <c>ValidateLicense</c>.</summary>
public sealed class LicenseValidationResponse
{
	public int license_status { get; set; }
	public DateTime? license_expirationdate { get; set; }
	public string? license_message { get; set; }
	public string? licensed_to { get; set; }
}
