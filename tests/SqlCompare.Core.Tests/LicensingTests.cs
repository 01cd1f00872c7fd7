/*
 * Drives LicenseManager end to end against a license file in a per-test temporary folder, with a
 * clock the tests move by assigning _now. The LicenseClient points at LicenseServiceStub, at a
 * loopback port where nothing listens, or at a listener that never answers. Each test starts a
 * trial first, then checks trial expiry and checksum tampering, key format checks, service
 * refusal, the offline grace period, timeouts, and that key removal and the stored state survive
 * building a new manager over the same file. xUnit builds a new instance per test, so every test
 * gets its own folder, which Dispose deletes.
 */
using System.Net;
using System.Net.Sockets;
using LicenseService;
using SqlCompare.Core.Licensing;

namespace SqlCompare.Core.Tests;

/// <summary>Licensing through LicenseManager, a LicenseStore in a temporary folder and the license-service stand-in.</summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// Lower-case key in the 8-4-4-4-12 hex layout; the refusal test sends it upper-cased and
    /// expects it stored back in this form.
    /// </summary>
    private const string Key = "12345678-1234-1234-1234-123456789abc";
    private readonly string _folder = Directory.CreateTempSubdirectory("sqlcompare-license-").FullName;
    /// <summary>
    /// Read through the closure passed to LicenseManager, so assigning _now moves the manager's
    /// clock without building a new manager.
    /// </summary>
    private DateTime _now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

    private string StorePath => Path.Combine(_folder, "license.json");

    /// <summary>
    /// Each call builds a fresh manager over the same file, which is how the tests check what was
    /// persisted.
    /// </summary>
    private LicenseManager Manager(string serviceUrl) =>
        new(new LicenseStore(StorePath), new LicenseClient(serviceUrl, TimeSpan.FromSeconds(5)), "1.0.0", () => _now);

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped again before the port is
        // used, so nothing answers there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A loopback URL where nothing listens.</summary>
    private static string Unreachable() => $"http://127.0.0.1:{FreePort()}/api";

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void First_start_begins_a_trial_that_expires_and_detects_tampering()
    {
        var manager = Manager(Unreachable());

        Assert.True(manager.EnsureTrial());
        Assert.False(manager.EnsureTrial());
        Assert.Equal(LicenseStatus.Trial, manager.Status);
        Assert.True(manager.IsAllowed);
        Assert.Equal(30, manager.DaysLeft);

        // One day past the 30 days reported at the start.
        _now = _now.AddDays(31);
        Assert.Equal(LicenseStatus.TrialExpired, manager.Status);
        Assert.False(manager.IsAllowed);

        // Pushing the stored expiry a year out without recomputing the checksum must be caught as
        // tampering.
        var state = manager.State;
        state.TrialExpiresUtc = state.TrialExpiresUtc!.Value.AddDays(365);
        Assert.Equal(LicenseStatus.Tampered, LicenseManager.Evaluate(state, _now));

        // Here the checksum is recomputed to match the new machine name, and the time is set back
        // to the trial's start so expiry plays no part; Tampered still results, so a consistent
        // checksum alone does not let a changed machine name pass.
        var moved = new LicenseStore(StorePath).Load();
        moved.MachineName = "ANOTHER-PC";
        moved.TrialChecksum = LicenseManager.ComputeTrialChecksum(moved.TrialKey!, moved.MachineName, moved.TrialExpiresUtc!.Value);
        Assert.Equal(LicenseStatus.Tampered, LicenseManager.Evaluate(moved, _now.AddDays(-31)));
    }

    [Fact]
    public async Task A_malformed_key_is_rejected_before_the_service_is_asked()
    {
        var manager = Manager(Unreachable());
        manager.EnsureTrial();

        // The service is unreachable, so a network attempt would have ended as Unverified instead
        // of this exception.
        await Assert.ThrowsAsync<ArgumentException>(() => manager.ApplyKeyAsync("not-a-key"));
        Assert.False(manager.State.HasKey);
    }

    [Fact]
    public async Task The_license_service_refuses_a_well_formed_key()
    {
        using var service = new LicenseServiceStub($"http://127.0.0.1:{FreePort()}/api/");
        var manager = Manager(service.ServiceUrl);
        manager.EnsureTrial();

        // Upper-cased on purpose; the stored key is expected back in the lower-case form of Key.
        var status = await manager.ApplyKeyAsync(Key.ToUpperInvariant());

        Assert.Equal(LicenseStatus.Invalid, status);
        Assert.False(manager.IsAllowed);
        Assert.Equal(Key, manager.State.LicenseKey);
        Assert.Equal("AZF01-License key rejected by the license service", manager.State.Message);
        // LastValidatedUtc is taken from the injected clock even when the service refuses the key.
        Assert.Equal(_now, manager.State.LastValidatedUtc);
        Assert.Contains("License key invalid", manager.StatusText);
    }

    [Fact]
    public async Task An_unreachable_service_leaves_a_new_key_unverified_for_three_days()
    {
        var manager = Manager(Unreachable());
        manager.EnsureTrial();

        Assert.Equal(LicenseStatus.Unverified, await manager.ApplyKeyAsync(Key));
        Assert.StartsWith("License service not reachable", manager.State.Message);
        Assert.True(manager.IsAllowed);
        // Exactly three days later the key is still Unverified; one minute past that it turns
        // Invalid, so the three-day bound is inclusive.
        _now = _now.AddDays(3);
        Assert.Equal(LicenseStatus.Unverified, manager.Status);
        _now = _now.AddMinutes(1);
        Assert.Equal(LicenseStatus.Invalid, manager.Status);
    }

    [Fact]
    public async Task A_service_that_never_answers_times_out_into_an_unverified_key()
    {
        // Started but never accepting, so the connection can open while no HTTP answer ever comes,
        // and the 300 ms client timeout is what ends the call.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/api";
            var manager = new LicenseManager(new LicenseStore(StorePath), new LicenseClient(url, TimeSpan.FromMilliseconds(300)), "1.0.0", () => _now);
            manager.EnsureTrial();

            Assert.Equal(LicenseStatus.Unverified, await manager.ApplyKeyAsync(Key));
            Assert.StartsWith("License service not reachable", manager.State.Message);
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public async Task Removing_the_key_returns_to_the_trial_and_the_state_survives_a_reload()
    {
        var manager = Manager(Unreachable());
        manager.EnsureTrial();
        // Counts one start, read back as StartCount 1 after the reload.
        manager.RegisterStart();
        await manager.ApplyKeyAsync(Key);

        var reloaded = Manager(Unreachable());
        Assert.Equal(Key, reloaded.State.LicenseKey);
        Assert.Equal(1, reloaded.State.StartCount);
        Assert.Equal(LicenseStatus.Unverified, reloaded.Status);
        // The persisted JSON carries no HasTrial member.
        Assert.DoesNotContain("HasTrial", File.ReadAllText(StorePath));

        reloaded.RemoveKey();
        Assert.Equal(LicenseStatus.Trial, reloaded.Status);
        Assert.Equal(LicenseStatus.Trial, Manager(Unreachable()).Status);
        // A fresh manager over the same file still finds the earlier trial, so removing the key
        // does not start a new one.
        Assert.False(Manager(Unreachable()).EnsureTrial());
    }
}
