using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ElroRex.Tests;

/// <summary>
/// This class has no body; it only ties the collection name "wall" to Wall as that collection's
/// fixture.
/// </summary>
[CollectionDefinition("wall")]
public sealed class WallCollection : ICollectionFixture<Wall>
{
}

// Starts the SecureWall API stand-in and the built service as the README does, in a fresh data folder,
// and puts the machine's data folder back as it was afterwards.
public sealed class Wall : IAsyncLifetime
{
    /// <summary>
    /// The tests write customer.json here and read identity.dat from here, so the service has to
    /// use this same folder.
    /// </summary>
    public const string Data = "/usr/share/ElroRex";
    /// <summary>
    /// Written to customer.json and expected back, field by field, in the registration inventory.
    /// </summary>
    public static readonly Dictionary<string, string> Customer = new()
    {
        ["company_name"] = "Example Dental", ["registered_email"] = "it@example.com", ["website_url"] = "https://example.com", ["phone_number"] = "+1 555 0100"
    };
    private static readonly string Output = AppContext.BaseDirectory.TrimEnd('/');
    /// <summary>
    /// For example, .../tests/ElroRex.Tests/bin/Debug/net10.0 goes up five folders to the
    /// repository root.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(Output, "../../../../.."));
    private readonly string _backup = Data + ".before-tests";
    private readonly string _pem = Path.Combine(Path.GetTempPath(), $"securewall-{Guid.NewGuid():N}.pem");
    private readonly int _apiPort = FreePort();
    private readonly int _localPort = FreePort();
    private readonly StringBuilder _log = new();
    private Process? _api;
    private Process? _service;

    public HttpClient Admin { get; } = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
    /// <summary>
    /// Redirects are not followed, so tests can inspect the login-bridge 303 themselves.
    /// </summary>
    public HttpClient Local { get; } = new(new HttpClientHandler { AllowAutoRedirect = false });
    /// <summary>
    /// Stays empty until the service's status reports a device_uuid.
    /// </summary>
    public string Uuid { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // The folder is moved rather than deleted, so DisposeAsync can put the machine's data
        // back.
        if (Directory.Exists(Data)) Directory.Move(Data, _backup);
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "customer.json"), JsonSerializer.Serialize(Customer));
        // 9.9.9 is the latest version that the check_updates case expects.
        _api = Start(Dll("stubs/SecureWallApi", "SecureWallApi"), _log, $"--Port={_apiPort}", $"--CertificatePem={_pem}", "--LatestVersion=9.9.9");
        Admin.BaseAddress = new Uri($"https://127.0.0.1:{_apiPort}/");
        Local.BaseAddress = new Uri($"http://127.0.0.1:{_localPort}/");
        try
        {
            await Until(async () => (await Admin.GetAsync("admin/devices")).IsSuccessStatusCode);
            _service = StartService(_localPort, _log);
            await Until(async () => (Uuid = (string)(await Local.GetFromJsonAsync<JsonNode>("status"))!["device_uuid"]!) != "");
            await Until(async () => await Device() is not null);
        }
        catch (Exception ex)
        {
            // The lock keeps the output handlers from appending while the log is turned into the
            // message.
            lock (_log) throw new InvalidOperationException("The stand-in or the service did not start:\n" + _log, ex);
        }
    }

    public Task DisposeAsync()
    {
        foreach (var process in new[] { _service, _api })
        {
            process?.Kill(true);
            process?.WaitForExit();
        }
        // The test folder is removed first, so the backup can be moved back to the same path.
        Directory.Delete(Data, true);
        if (Directory.Exists(_backup)) Directory.Move(_backup, Data);
        File.Delete(_pem);
        return Task.CompletedTask;
    }

    public Process StartService(int localPort, StringBuilder output, string? apiUrl = null)
        => Start(Dll("src/ElroRex.Service", "ElroRex.Service"), output, $"--Wall:ApiUrl={apiUrl ?? $"https://127.0.0.1:{_apiPort}/api"}", $"--Wall:LocalPort={localPort}");

    // Starts the service, waits until it stops by itself, and returns what it printed.
    public string RunUntilExit(string? apiUrl = null)
    {
        var output = new StringBuilder();
        using var process = StartService(FreePort(), output, apiUrl);
        // A service that is still running after 60 seconds is killed, so the caller gets whatever
        // it printed up to then.
        if (!process.WaitForExit(60_000)) process.Kill(true);
        // WaitForExit without a timeout also waits until the redirected output has been read to
        // its end, so the builder is complete.
        process.WaitForExit();
        lock (output) return output.ToString();
    }

    public async Task<JsonNode?> Device()
        => (await Admin.GetFromJsonAsync<JsonArray>("admin/devices"))!.FirstOrDefault(device => (string?)device!["device_uuid"] == Uuid);

    public async Task<long> Queue(string type, object? payload = null)
    {
        var response = await Admin.PostAsJsonAsync("admin/commands", new { device_uuid = Uuid, command_type = type, payload });
        return (long)(await response.Content.ReadFromJsonAsync<JsonNode>())!["id"]!;
    }

    // The result of a queued command, once the service has reported it to the stand-in.
    public async Task<JsonNode> Result(long id)
    {
        JsonNode? result = null;
        // The results list gains an entry only when the service reports the command as complete.
        await Until(async () => (result = (await Device())!["results"]!.AsArray().FirstOrDefault(r => (long)r!["command_id"]! == id)) is not null);
        return result!;
    }

    /// <summary>
    /// Checks the condition every 200 ms for up to 40 seconds. An HttpRequestException, such as a
    /// refused connection while a process is starting, is ignored only before the deadline. Other
    /// exceptions end the wait at once.
    /// </summary>
    public static async Task Until(Func<Task<bool>> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(40);
        while (true)
        {
            try
            {
                if (await condition()) return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < end) { }
            if (DateTime.UtcNow > end) throw new TimeoutException("The condition was not met within 40 seconds.");
            await Task.Delay(200);
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system pick a free loopback port, which is released again when
        // the listener is disposed.
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// For example, an Output ending in bin/Debug/net10.0 gives
    /// Root/src/ElroRex.Service/bin/Debug/net10.0/ElroRex.Service.dll, so the projects have to be
    /// built in the same configuration as the tests.
    /// </summary>
    private static string Dll(string project, string name)
        => Path.Combine(Root, project, "bin", Path.GetFileName(Path.GetDirectoryName(Output))!, "net10.0", name + ".dll");

    private Process Start(string dll, StringBuilder output, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(dll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["SSL_CERT_FILE"] = _pem;
        var process = Process.Start(info)!;
        // The output and error handlers can run on different threads, so both lock the shared
        // builder; a null line at end of stream is added as an empty line.
        DataReceivedEventHandler collect = (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }
}
