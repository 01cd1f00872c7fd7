// Stand-in for the license service, which can't be had here. A small HTTP service on loopback that
// answers POST {url}/ValidateLicense by refusing every key with 401. It makes and accepts no key.
// Point the program at it with AppSettings.LicenseServiceUrl (LicenseClient's service URL), e.g.
//   dotnet run --project stubs/LicenseService -- http://127.0.0.1:5099/api/
using System.Net;
using System.Text;

namespace LicenseService;

public sealed class LicenseServiceStub : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <param name="prefix">Loopback URL prefix ending in '/', e.g. http://127.0.0.1:5099/api/.</param>
    public LicenseServiceStub(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        ServiceUrl = prefix.TrimEnd('/');
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The URL to hand to LicenseClient.</summary>
    public string ServiceUrl { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            var response = context.Response;
            var validate = context.Request.HttpMethod == "POST"
                && context.Request.Url!.AbsolutePath.EndsWith("/ValidateLicense", StringComparison.OrdinalIgnoreCase);
            response.StatusCode = validate ? 401 : 404;
            var body = Encoding.UTF8.GetBytes(validate
                ? """{"license_status":0,"license_message":"License key rejected"}"""
                : "Not found");
            response.ContentType = validate ? "application/json" : "text/plain";
            await response.OutputStream.WriteAsync(body);
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        using var service = new LicenseServiceStub(args.Length > 0 ? args[0] : "http://127.0.0.1:5099/api/");
        Console.WriteLine($"License service stand-in at {service.ServiceUrl}; it refuses every key. Press Enter to stop.");
        Console.ReadLine();
    }
}
