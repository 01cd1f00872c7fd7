/*
 * Validates a license key for a given machine and version against the service at ServiceUrl.
 */
namespace SqlCompare.Core.Licensing;

public interface ILicenseClient
{
    string ServiceUrl { get; }

    Task<LicenseValidationResponse> ValidateAsync(
        string licenseKey, string machineName, string? licensedTo, string version,
        CancellationToken ct = default);
}
