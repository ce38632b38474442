// Stand-in for the SecureWall API (register.php, heartbeat.php, commands.php, update.php under /api), so that the
// ElroRex service can run on this machine. It keeps devices in memory and serves HTTPS on 127.0.0.1 with a
// self-signed certificate that it writes out as PEM (point SSL_CERT_FILE at it). It grants no licence: its policy
// always says license_expired and devices stay Pending. /admin/commands queues a command for a device and
// /admin/devices shows each device's inventory, last heartbeat and command results.
// Settings: --Port (5443), --CertificatePem (securewall.pem beside the program), --LatestVersion (1.1.0).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("Port", 5443);
var pemPath = builder.Configuration["CertificatePem"] ?? Path.Combine(AppContext.BaseDirectory, "securewall.pem");
var latestVersion = builder.Configuration["LatestVersion"] ?? "1.1.0";
builder.Logging.SetMinimumLevel(LogLevel.Warning);

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(names.Build());
using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(pemPath, certificate.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));

var app = builder.Build();
var gate = new object();
var devices = new Dictionary<string, Device>();
long nextCommandId = 0;

Device? Verified(HttpRequest http, JsonObject body)
{
    var uuid = (string?)body["device_uuid"] ?? "";
    if (!devices.TryGetValue(uuid, out var device) || !long.TryParse(http.Headers["X-Wall-Timestamp"], out var timestamp)
        || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) > 300)
        return null;
    using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(device.Secret));
    var expected = Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{uuid}:{timestamp}")));
    return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(http.Headers["X-Wall-Signature"].ToString())) ? device : null;
}

var unauthorized = Results.Json(new { ok = false, error = "Invalid device signature" }, statusCode: 401);

app.MapPost("/api/register.php", (JsonObject body) =>
{
    var uuid = (string?)body["device_uuid"];
    var secret = (string?)body["device_secret"];
    if (string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty(secret))
        return Results.BadRequest(new { ok = false, error = "device_uuid and device_secret are required" });
    lock (gate)
    {
        if (!devices.TryGetValue(uuid, out var device)) devices[uuid] = device = new Device();
        device.Secret = secret;
        device.Inventory = body;
        return Results.Ok(new { ok = true, status = device.Status });
    }
});

app.MapPost("/api/heartbeat.php", (HttpRequest http, JsonObject body) =>
{
    lock (gate)
    {
        if (Verified(http, body) is not { } device) return unauthorized;
        device.LastHeartbeat = body;
        return Results.Ok(new
        {
            ok = true,
            status = device.Status,
            server_time = DateTimeOffset.UtcNow.ToString("o"),
            configuration = new
            {
                heartbeat_interval = 300,
                command_poll_interval = 2,
                device_status = device.Status,
                policy = new { disabled = false, license_expired = true, prevent_launch_when_unapproved = true },
                update = new { latest_version = latestVersion, mandatory = false }
            }
        });
    }
});

app.MapPost("/api/commands.php", (HttpRequest http, JsonObject body) =>
{
    lock (gate)
    {
        if (Verified(http, body) is not { } device) return unauthorized;
        switch ((string?)body["action"])
        {
            case "poll":
                var commands = device.Queue.ToArray();
                device.Queue.Clear();
                return Results.Ok(new { ok = true, commands });
            case "complete":
                device.Results.Add(new JsonObject { ["command_id"] = body["command_id"]?.DeepClone(), ["ok"] = body["ok"]?.DeepClone(), ["message"] = body["message"]?.DeepClone() });
                return Results.Ok(new { ok = true });
            default:
                return Results.BadRequest(new { ok = false, error = "Unknown action" });
        }
    }
});

app.MapGet("/api/update.php", (string? current_version) => Results.Ok(new
{
    ok = true,
    latest_version = latestVersion,
    update_available = !Version.TryParse(current_version, out var current) || current < Version.Parse(latestVersion),
    release_notes = $"ElroRex {latestVersion}"
}));

app.MapPost("/admin/commands", (JsonObject body) =>
{
    lock (gate)
    {
        if (!devices.TryGetValue((string?)body["device_uuid"] ?? "", out var device))
            return Results.NotFound(new { ok = false, error = "Unknown device" });
        var id = ++nextCommandId;
        device.Queue.Add(new JsonObject { ["id"] = id, ["command_type"] = (string?)body["command_type"], ["payload"] = body["payload"]?.DeepClone() ?? new JsonObject() });
        return Results.Ok(new { ok = true, id });
    }
});

app.MapGet("/admin/devices", () =>
{
    lock (gate)
        return Results.Text(new JsonArray(devices.Select(d => (JsonNode)new JsonObject
        {
            ["device_uuid"] = d.Key,
            ["status"] = d.Value.Status,
            ["inventory"] = d.Value.Inventory.DeepClone(),
            ["last_heartbeat"] = d.Value.LastHeartbeat?.DeepClone(),
            ["results"] = new JsonArray(d.Value.Results.Select(r => r.DeepClone()).ToArray())
        }).ToArray()).ToJsonString(), "application/json");
});

app.Run();

sealed class Device
{
    public string Status { get; } = "Pending";
    public string Secret { get; set; } = "";
    public JsonObject Inventory { get; set; } = new();
    public JsonObject? LastHeartbeat { get; set; }
    public List<JsonObject> Queue { get; } = new();
    public List<JsonNode> Results { get; } = new();
}
