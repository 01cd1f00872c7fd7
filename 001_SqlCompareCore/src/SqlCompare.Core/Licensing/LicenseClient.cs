using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlCompare.Core.Licensing;

/// <summary>
/// Client for the license service.
///
/// POST {ServiceUrl}/ValidateLicense
///   Header: x-functions-key &lt;license key&gt;
///   Body:   the machine name, the licensee, the product and the app
///   Response: { "license_status": 0|1|2, "license_expirationdate": ISO|null, "license_message": ...|null }
///
/// A 401 answer is reported as a rejected key with license_status 0.
/// </summary>
public sealed class LicenseClient : ILicenseClient, IDisposable
{
	/// <summary>
	/// Matching ignores case, so the snake_case properties bind whatever casing the service sends.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		PropertyNameCaseInsensitive = true,
	};

	private readonly HttpClient _http;

	public string ServiceUrl { get; }

	/// <param name="serviceUrl">The base URL of the service up to and including <c>/api</c>; null gives the default service.</param>
	public LicenseClient(string? serviceUrl = null, TimeSpan? timeout = null)
	{
		ServiceUrl = string.IsNullOrWhiteSpace(serviceUrl)
			? "https://license.example/api"
			: serviceUrl.Trim().TrimEnd('/');
		// A timeout surfaces as a TaskCanceledException, which LicenseManager records as an
		// unreachable service.
		_http = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(10) };
	}

	/// <summary>Asks the service about a key. Network failures, timeouts and HTTP errors other than 401 throw (an <see cref="HttpRequestException"/> for HTTP errors) - those are not licensing results.</summary>
	public async Task<LicenseValidationResponse> ValidateAsync(string licenseKey, string machineName, string? licensedTo, string version, CancellationToken ct = default)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl + "/ValidateLicense");
		request.Headers.Add("x-functions-key", licenseKey);
		request.Content = JsonContent.Create(new
		{
			machine_name = machineName,
			licensed_to = licensedTo ?? "",
			product = "SqlCompare " + version,
			app = "SqlCompare",
		});

		using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
		// A 401 is handled before the success check, so a rejected key is a licensing result
		// rather than an exception.
		if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
		{
			// The service rejected the key.
			return new LicenseValidationResponse { license_status = 0, license_message = "AZF01-License key rejected by the license service" };
		}
		response.EnsureSuccessStatusCode();

		var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
		var parsed = JsonSerializer.Deserialize<LicenseValidationResponse>(text, Json);
		// A body of JSON null deserializes to null and is reported as status 0, which Evaluate
		// treats as invalid.
		return parsed ?? new LicenseValidationResponse { license_status = 0, license_message = "Empty response from the license service" };
	}

	public void Dispose() => _http.Dispose();
}
