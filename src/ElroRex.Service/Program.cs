/*
 * Configures the process as a Windows service that validates the API address and shares one
 * HttpClient. It registers the identity store, collector and background worker as singletons.
 */
using ElroRex.Service;
Host.CreateDefaultBuilder(args).UseWindowsService(o => o.ServiceName = "ElroRex Service").ConfigureServices((context, services) => {
    var apiUrl = context.Configuration["Wall:ApiUrl"]?.TrimEnd('/') ?? "https://securewall.example/api";
    // The trailing slash is trimmed, then one is added back, so "…/api//" becomes "…/api/".
    // Relative request paths then resolve under it. A non-HTTPS address stops startup.
    if (!Uri.TryCreate(apiUrl + "/", UriKind.Absolute, out var baseAddress) || baseAddress.Scheme != Uri.UriSchemeHttps)
        throw new InvalidOperationException("Wall:ApiUrl must be an absolute HTTPS URL.");
    var handler = new SocketsHttpHandler {
        UseProxy = context.Configuration.GetValue<bool>("Wall:UseProxy", false),
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
        ConnectTimeout = TimeSpan.FromSeconds(10), PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    };
    // With an infinite timeout, callers must bound each request with their own cancellation token.
    services.AddSingleton(new HttpClient(handler) { BaseAddress = baseAddress, Timeout = Timeout.InfiniteTimeSpan });
    services.AddSingleton<DeviceIdentityStore>(); services.AddSingleton<DeviceInfoCollector>(); services.AddHostedService<WallWorker>();
}).Build().Run();
