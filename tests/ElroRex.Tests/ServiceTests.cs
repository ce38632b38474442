using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace ElroRex.Tests;

// Each test drives the running service from outside: through the stand-in's admin endpoints and the local API.
[Collection("wall")]
public sealed class ServiceTests(Wall wall)
{
    /// <summary>
    /// Nothing listens on port 1, so the service has to stop on its own with this message before it
    /// contacts any server; if it runs past 60 seconds, RunUntilExit kills it and the assertion
    /// fails.
    /// </summary>
    [Fact]
    public void StartRefusesAnApiUrlThatIsNotHttps()
        => Assert.Contains("must be an absolute HTTPS URL", wall.RunUntilExit("http://127.0.0.1:1/api"));

    /// <summary>
    /// Runs three extra service processes against the same data folder in turn: without the
    /// installer's file, with the restored identity, and with a damaged identity.
    /// </summary>
    [Fact]
    public async Task IdentityNeedsTheInstallersFileSurvivesARestartAndIsNeverReplacedWhenDamaged()
    {
        var identity = Path.Combine(Wall.Data, "identity.dat");
        var customer = Path.Combine(Wall.Data, "customer.json");
        // The original bytes are kept so the shared device identity, which the other tests compare
        // with wall.Uuid, can always be written back.
        var saved = File.ReadAllBytes(identity);
        File.Move(customer, customer + ".away");
        File.Delete(identity);
        try
        {
            Assert.Contains("registration information is missing", wall.RunUntilExit());
            // With customer.json missing, the service must not create a new identity file either.
            Assert.False(File.Exists(identity));
        }
        finally
        {
            File.Move(customer + ".away", customer);
            File.WriteAllBytes(identity, saved);
        }

        var port = Wall.FreePort();
        // This process writes its output to a builder that is never read; only its status answer
        // matters.
        using var restarted = wall.StartService(port, new StringBuilder());
        try
        {
            using var local = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            string? uuid = null;
            // Until retries while the new port still refuses connections, and while device_uuid is
            // still null before the identity has been loaded.
            await Wall.Until(async () => (uuid = (string?)(await local.GetFromJsonAsync<JsonNode>("status"))!["device_uuid"]) is not null);
            // Getting the fixture's UUID back shows that the identity was read from the restored
            // file and not generated again.
            Assert.Equal(wall.Uuid, uuid);
        }
        finally
        {
            restarted.Kill(true);
            // Waiting for the process to exit means identity.dat is only overwritten after this
            // process has stopped.
            restarted.WaitForExit();
        }

        var damaged = (byte[])saved.Clone();
        // XOR with 0xFF flips every bit of the last byte, so the length stays the same but the
        // content no longer matches what the service wrote.
        damaged[^1] ^= 0xFF;
        File.WriteAllBytes(identity, damaged);
        try
        {
            // The service has to refuse to start rather than replace the damaged file with a new
            // identity.
            Assert.Contains("could not be read", wall.RunUntilExit());
        }
        finally
        {
            File.WriteAllBytes(identity, saved);
        }
    }

    [Fact]
    public async Task RegistrationSendsTheInventoryWithTheCustomerFields()
    {
        var inventory = (await wall.Device())!["inventory"]!;
        Assert.Equal(wall.Uuid, (string?)inventory["device_uuid"]);
        foreach (var (name, value) in Wall.Customer) Assert.Equal(value, (string?)inventory[name]);
    }

    [Fact]
    public async Task HeartbeatCarriesTheTraysActivityReport()
    {
        // Posts an activity report the way the tray would, with the last activity set two hours
        // back.
        var posted = await wall.Local.PostAsJsonAsync("activity", new { WindowsUser = "alice", LastActivityUtc = DateTimeOffset.UtcNow.AddHours(-2) });
        Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
        // Waiting for the force_sync result means a heartbeat sent after the report was posted is
        // in last_heartbeat before it is read.
        var sync = await wall.Result(await wall.Queue("force_sync"));
        Assert.Equal((true, "Synchronization completed"), ((bool)sync["ok"]!, (string?)sync["message"]));
        var heartbeat = (await wall.Device())!["last_heartbeat"]!;
        // Two hours without activity is expected to be reported as Away.
        Assert.Equal(("alice", "Away"), ((string?)heartbeat["windows_user"], (string?)heartbeat["activity_status"]));
    }

    [Fact]
    public async Task RemoteCommandsAreRunAndTheirResultsReported()
    {
        var cases = new (string Type, object? Payload, bool Ok, string Message)[]
        {
            ("run_health_check", null, true, "\"status\":\"Attention\""),
            ("collect_diagnostics", null, true, "\"status\":\"Collected\""),
            ("check_updates", null, true, "\"latest_version\":\"9.9.9\""),
            ("force_logout", new { browser_sessions_queued = 1 }, true, "Force logout waiting for browser acknowledgement"),
            ("force_logout", null, false, "no connected Zennetia browser session was registered"),
            ("close_zennetia", null, false, "No connected Zennetia browser session or desktop process was found"),
            ("install_update", null, false, "ElroRex Updater is not installed on this device"),
            ("format_disk", null, false, "Unsupported command")
        };
        var ids = new List<long>();
        // All commands are queued before any result is awaited, so one poll may fetch several of
        // them. Results are then matched by id, so the order in which they finish does not matter.
        foreach (var command in cases) ids.Add(await wall.Queue(command.Type, command.Payload));
        for (var i = 0; i < cases.Length; i++)
        {
            var result = await wall.Result(ids[i]);
            // The command type is the failure message, so a failing case names itself.
            Assert.True(cases[i].Ok == (bool)result["ok"]!, cases[i].Type);
            Assert.Contains(cases[i].Message, (string?)result["message"]);
        }
    }

    [Fact]
    public async Task NotificationIsShownByTheTrayAndItsResultReported()
    {
        // show_notification is not run by the service itself; the service hands it to the tray
        // through desktop-command.
        var id = await wall.Queue("show_notification", new { title = "Backup", message = "Backup finished" });
        // A request whose Origin header names another site is refused with 403 before any command
        // is handed out.
        Assert.Equal(HttpStatusCode.Forbidden, (await wall.Local.SendAsync(new(HttpMethod.Get, "desktop-command") { Headers = { { "Origin", "https://example.com" } } })).StatusCode);
        JsonNode? command = null;
        // Polls until a command appears; the command's fields are PascalCase: Id, Type and
        // Payload.
        await Wall.Until(async () => (command = (await wall.Local.GetFromJsonAsync<JsonNode>("desktop-command"))!["command"]) is not null);
        Assert.Equal("show_notification", (string?)command!["Type"]);
        // Payload comes as a string, so the message is checked as a substring.
        Assert.Contains("Backup finished", (string?)command["Payload"]);

        // An unknown Id gives 404 and a body that is not JSON gives 400, and neither one completes
        // the queued command.
        Assert.Equal(HttpStatusCode.NotFound, (await wall.Local.PostAsJsonAsync("desktop-command", new { Id = "unknown", Success = true, Message = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await wall.Local.PostAsync("desktop-command", new StringContent("not json"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await wall.Local.PostAsJsonAsync("desktop-command", new { Id = (string?)command["Id"], Success = true, Message = "Shown to user" })).StatusCode);
        var result = await wall.Result(id);
        Assert.Equal((true, "Shown to user"), ((bool)result["ok"]!, (string?)result["message"]));
    }

    [Fact]
    public void ZennetiaIsStoppedWhileTheDeviceIsNotApproved()
    {
        // Copies /bin/sleep under the name Zennetia, so a process with that name runs without the
        // real program; the test therefore needs a Unix /bin/sleep.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var zennetia = Path.Combine(folder, "Zennetia");
        File.Copy("/bin/sleep", zennetia);
        using var process = Process.Start(zennetia, "120");
        try
        {
            Assert.True(process.WaitForExit(20_000));
        }
        finally
        {
            // If the service did not stop it, the process is killed here so it does not outlive
            // the test.
            if (!process.HasExited) process.Kill();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task LoginProofsGoOnlyToWallhostOrigins()
    {
        const string origin = "https://app.wallhost.example";
        // A 64-character nonce and a 48-character attempt are accepted, while the nonce "bad"
        // below is rejected with 400.
        var nonce = new string('a', 64);
        var attempt = new string('b', 48);
        string Bridge(string n, string callback) => $"login-bridge?nonce={n}&attempt={attempt}&callback={Uri.EscapeDataString(callback)}";

        var bridged = await wall.Local.GetAsync(Bridge(nonce, origin + "/signin?x=1"));
        // Local does not follow redirects, so the 303 and its Location header reach the test.
        Assert.Equal(HttpStatusCode.SeeOther, bridged.StatusCode);
        var location = bridged.Headers.Location!.OriginalString;
        // The callback's own query (x=1) is kept, and securewall_attempt and securewall_proof are
        // appended after it.
        var prefix = $"{origin}/signin?x=1&securewall_attempt={attempt}&securewall_proof=";
        Assert.StartsWith(prefix, location);
        // The proof is URL-escaped JSON holding device_uuid, nonce, origin, timestamp and
        // signature.
        var proof = JsonNode.Parse(Uri.UnescapeDataString(location[prefix.Length..]))!;
        Assert.Equal((wall.Uuid, nonce, origin), ((string?)proof["device_uuid"], (string?)proof["nonce"], (string?)proof["origin"]));
        // The device secret is read from the inventory sent at registration, so the test can
        // compute the same signature the service does.
        var secret = (string)(await wall.Device())!["inventory"]!["device_secret"]!;
        // Two HMAC-SHA256 steps: the secret signs the fixed label, and the lowercase hex of that
        // result, taken as UTF-8 text, becomes the key for the newline-joined uuid, nonce,
        // timestamp and origin.
        var key = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes("zennetia-login-proof-v1")));
        var signed = Encoding.UTF8.GetBytes($"{wall.Uuid}\n{nonce}\n{(long)proof["timestamp"]!}\n{origin}");
        Assert.Equal(Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), signed)), (string?)proof["signature"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await wall.Local.GetAsync(Bridge("bad", origin + "/"))).StatusCode);
        // A host that only begins with wallhost.example is refused, so a simple prefix match on
        // the origin is not enough to pass.
        Assert.Equal(HttpStatusCode.BadRequest, (await wall.Local.GetAsync(Bridge(nonce, "https://wallhost.example.evil.example/"))).StatusCode);

        async Task<HttpResponseMessage> Proof(HttpMethod method, string from)
        {
            using var request = new HttpRequestMessage(method, "login-proof?nonce=" + nonce);
            request.Headers.Add("Origin", from);
            return await wall.Local.SendAsync(request);
        }
        var allowed = await Proof(HttpMethod.Get, origin);
        // An allowed origin is echoed back exactly in Access-Control-Allow-Origin.
        Assert.Equal(origin, allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal(nonce, (string?)(await allowed.Content.ReadFromJsonAsync<JsonNode>())!["nonce"]);
        // The CORS preflight for an allowed origin is answered with 204 and no body.
        Assert.Equal(HttpStatusCode.NoContent, (await Proof(HttpMethod.Options, origin)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Proof(HttpMethod.Get, "https://evil.example")).StatusCode);
        // Paths the service does not serve give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await wall.Local.GetAsync("no-such-path")).StatusCode);
    }
}
