using System.Security.Cryptography;
using System.Text;

namespace SqlCompare.Core.Licensing;

/// <summary>
/// The license state machine. <see cref="Evaluate"/> is pure;
/// the manager persists its state and turns "can I work" into a single <see cref="IsAllowed"/> check.
///
/// License keys are UUIDs that the license service validates for the machine name they were entered on.
/// </summary>
public sealed class LicenseManager
{
	private readonly LicenseStore _store;
	private readonly ILicenseClient _client;
	private readonly string _productVersion;
	private readonly Func<DateTime> _utcNow;

	public LicenseState State { get; private set; }

	/// <summary>Raised after any state change (validation, key added/removed).</summary>
	public event EventHandler? Changed;

	/// <summary>
	/// State is loaded once here. The clock is injectable so expiry and grace periods can be
	/// tested.
	/// </summary>
	public LicenseManager(LicenseStore store, ILicenseClient client, string productVersion, Func<DateTime>? utcNow = null)
	{
		_store = store;
		_client = client;
		_productVersion = productVersion;
		_utcNow = utcNow ?? (() => DateTime.UtcNow);
		State = store.Load();
	}

	public string ServiceUrl => _client.ServiceUrl;

	/// <summary>Starts the trial the first time SqlCompare runs: 30 days, a fresh key, bound to this PC.</summary>
	public bool EnsureTrial()
	{
		// A trial starts at most once. Any key, or an existing trial (even expired or tampered),
		// blocks a new one.
		if (State.HasKey || State.HasTrial)
		{
			return false;
		}
		var now = _utcNow();
		State.TrialKey = Guid.NewGuid().ToString();
		State.TrialExpiresUtc = now.AddDays(30);
		State.MachineName = Environment.MachineName;
		// MachineName must be set before this line because it is part of the checksum material.
		State.TrialChecksum = ComputeTrialChecksum(State.TrialKey!, State.MachineName, State.TrialExpiresUtc!.Value);
		Save();
		return true;
	}

	public void RegisterStart()
	{
		State.StartCount++;
		Save();
	}

	public LicenseStatus Status => Evaluate(State, _utcNow());

	/// <summary>May the user extract, copy, save, export or deploy objects?</summary>
	public bool IsAllowed => Status is LicenseStatus.Trial or LicenseStatus.Licensed or LicenseStatus.Unverified;

	public bool IsLicensed => Status == LicenseStatus.Licensed;

	public int? DaysLeft
	{
		get
		{
			// A key's expiry takes precedence over the trial's. DateTime.MinValue means no expiry.
			var until = State.HasKey ? State.ExpiresUtc : State.TrialExpiresUtc;
			if (until is null || until.Value == DateTime.MinValue)
			{
				return null;
			}
			// Partial days round up: 1.2 days left shows 2, and 0.3 shows 1 ("expires tomorrow").
			// Past dates clamp to 0.
			return Math.Max(0, (int)Math.Ceiling((until.Value - _utcNow()).TotalDays));
		}
	}

	public string StatusText => Status switch
	{
		LicenseStatus.Trial => DaysLeft switch
		{
			1 => "Trial license, expires tomorrow",
			var d => $"Trial license, {d} days left",
		},
		LicenseStatus.TrialExpired => "Trial expired. A license key is required to copy, save, export and deploy.",
		LicenseStatus.Licensed => string.IsNullOrWhiteSpace(State.LicensedTo) ? "Licensed" + ExpiryText() : "Licensed to " + State.LicensedTo + ExpiryText(),
		LicenseStatus.Expired => $"License expired on {State.ExpiresUtc:yyyy-MM-dd}",
		LicenseStatus.Deactivated => "License deactivated" + MessageSuffix(),
		LicenseStatus.Unverified => State.LastValidatedUtc is null ? "License key entered, verification pending" + MessageSuffix() : $"License could not be re-verified since {State.LastValidatedUtc:yyyy-MM-dd}" + MessageSuffix(),
		LicenseStatus.Tampered => "Trial information is damaged. Enter a license key to continue.",
		_ => State.HasKey ? "License key invalid" + MessageSuffix() : "No license",
	};

	/// <summary>
	/// Years from 2100 on are treated as open-ended, so no date is shown.
	/// </summary>
	private string ExpiryText() => State.ExpiresUtc is { } e && e != DateTime.MinValue && e.Year < 2100
		? $", valid until {e:yyyy-MM-dd}"
		: "";

	private string MessageSuffix() => string.IsNullOrWhiteSpace(State.Message) ? "" : " (" + State.Message + ")";

	/// <summary>
	/// Re-checks an entered key against the license service and records its answer.
	/// A transport failure only records a message and keeps the rest of the state.
	/// </summary>
	public async Task<LicenseStatus> ValidateAsync(CancellationToken ct = default)
	{
		if (!State.HasKey)
		{
			Changed?.Invoke(this, EventArgs.Empty);
			return Status;
		}

		// Set before the call so that failed attempts are recorded too.
		State.LastAttemptUtc = _utcNow();
		try
		{
			var response = await _client.ValidateAsync(State.LicenseKey!, State.MachineName, State.LicensedTo, _productVersion, ct).ConfigureAwait(false);
			State.ServiceStatus = response.license_status;
			State.Message = response.license_message;
			// MinValue means no expiry. The service's date is taken as UTC whatever Kind it was
			// parsed with.
			State.ExpiresUtc = response.license_expirationdate is { } e && e != DateTime.MinValue ? DateTime.SpecifyKind(e, DateTimeKind.Utc) : null;
			// A blank licensed_to keeps the name already stored.
			if (!string.IsNullOrWhiteSpace(response.licensed_to))
			{
				State.LicensedTo = response.licensed_to;
			}
			State.LastValidatedUtc = _utcNow();
		}
		// HttpClient's timeout is a TaskCanceledException too; only the caller's own cancellation passes.
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			State.Message = "License service not reachable: " + ex.Message;
		}

		// Saved after an answer and after a transport failure alike. A caller's cancellation skips
		// the save and propagates.
		Save();
		return Status;
	}

	/// <summary>Verifies a key entered in the dialog. Throws on a malformed entry; otherwise never throws on server rejection.</summary>
	public Task<LicenseStatus> ApplyKeyAsync(string key, CancellationToken ct = default)
	{
		key = key.Trim();
		if (!Guid.TryParse(key, out var g))
		{
			throw new ArgumentException("A license key looks like 12345678-1234-1234-1234-123456789abc.");
		}
		var canonical = g.ToString();
		// Re-entering the same key (in any case) keeps its validation history. Only a different
		// key resets it.
		if (!string.Equals(canonical, State.LicenseKey, StringComparison.OrdinalIgnoreCase))
		{
			State.LicenseKey = canonical;
			State.KeyEnteredUtc = _utcNow();
			State.LastValidatedUtc = null;
			State.ServiceStatus = 0;
			State.ExpiresUtc = null;
			State.Message = null;
			// A key is tied to the PC it was entered on: every "validate" from now on reports this name.
			State.MachineName = Environment.MachineName;
		}
		return ValidateAsync(ct);
	}

	public void RemoveKey()
	{
		// Trial fields are kept, so without a key Evaluate falls back to the trial.
		State.LicenseKey = null;
		State.KeyEnteredUtc = null;
		State.LastValidatedUtc = null;
		State.ServiceStatus = 0;
		State.ExpiresUtc = null;
		State.LicensedTo = null;
		State.Message = null;
		Save();
	}

	/// <summary>Licensing state machine, pure so it can be unit tested.</summary>
	public static LicenseStatus Evaluate(LicenseState s, DateTime utcNow)
	{
		if (s.HasKey)
		{
			// A missing KeyEnteredUtc counts as just entered, so the key reads as Unverified.
			if (s.LastValidatedUtc == null)
			{
				// A key that has never been verified gets three days of "being sorted out" before we say it is bad.
				return utcNow - (s.KeyEnteredUtc ?? utcNow) <= TimeSpan.FromDays(3)
					? LicenseStatus.Unverified
					: LicenseStatus.Invalid;
			}
			switch (s.ServiceStatus)
			{
				case 1:  // Active
					// MinValue is treated as no expiry.
					if (s.ExpiresUtc != null && s.ExpiresUtc != DateTime.MinValue && s.ExpiresUtc < utcNow)
					{
						return LicenseStatus.Expired;
					}
					// Licensed once verified; after 30 days without a re-check the key downgrades to Unverified until the service can be reached again.
					return utcNow - s.LastValidatedUtc.Value <= TimeSpan.FromDays(30) ? LicenseStatus.Licensed : LicenseStatus.Unverified;
				case 2:  // Inactive
					return LicenseStatus.Deactivated;
				default:
					return LicenseStatus.Invalid;
			}
		}

		// Neither a key nor a trial gives Invalid, so IsAllowed is false.
		if (!s.HasTrial)
		{
			return LicenseStatus.Invalid;
		}
		// The checksum binds key+PC+expiry so an edited file is caught, and the MachineName check makes a trial not transferable to another PC.
		if (!string.Equals(ComputeTrialChecksum(s.TrialKey!, s.MachineName, s.TrialExpiresUtc!.Value), s.TrialChecksum, StringComparison.Ordinal)
			|| !string.Equals(s.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
		{
			return LicenseStatus.Tampered;
		}
		return s.TrialExpiresUtc!.Value > utcNow ? LicenseStatus.Trial : LicenseStatus.TrialExpired;
	}

	/// <summary>SHA-256 over key+PC+expiry+product: deters a stolen or edited trial file, does not try to hide one.</summary>
	public static string ComputeTrialChecksum(string key, string machineName, DateTime expiresUtc)
	{
		// The material must be reproduced exactly. "O" formatting depends on DateTimeKind, so the
		// expiry must reload with the Kind it was hashed with.
		var material = $"{key}/{machineName}/{expiresUtc:O}/SqlCompare";
		// Lowercase hex, compared ordinally in Evaluate, so the case must match.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
	}

	private void Save()
	{
		try
		{
			_store.Save(State);
		}
		catch
		{
			// A read-only profile must not take the license machinery down with it.
		}
		// Raised even if the write failed, so listeners see the in-memory state.
		Changed?.Invoke(this, EventArgs.Empty);
	}
}
