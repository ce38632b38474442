/*
 * Gathers hardware, OS, account and network details, plus optional customer fields, into one flat
 * key-value map for device registration. Each probe swallows its own errors and falls back to an
 * empty string, empty array or null, so one failing source never stops collection. CollectAsync
 * awaits the public IP lookup first, then runs the synchronous WMI, registry and network probes.
 * It merges the customer file's fields last. NetworkAsync reuses the two IP probes on their own.
 */
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
namespace ElroRex.Service;
public sealed class DeviceInfoCollector {
    private readonly ILogger<DeviceInfoCollector> log;
    public DeviceInfoCollector(ILogger<DeviceInfoCollector> log) { this.log = log; }
    /// <summary>
    /// Returns only the first result object's property, so on a machine with several disks or
    /// processors only one is reported; any query error yields "".
    /// </summary>
    private static string Wmi(string cls, string property) {
        try { using var s = new ManagementObjectSearcher($"SELECT {property} FROM {cls}"); foreach (var o in s.Get()) return Convert.ToString(o[property])?.Trim() ?? ""; } catch { }
        return "";
    }
    private static string RegistryValue(string path, string name) { try { return Convert.ToString(Microsoft.Win32.Registry.GetValue(path, name, "")) ?? ""; } catch { return ""; } }
    /// <summary>
    /// Picks the first non-loopback IPv4 address from the host's DNS entry; IPv6 addresses are
    /// skipped, and "" comes back when none exists.
    /// </summary>
    private static string LocalIp() { try { return Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString() ?? ""; } catch { return ""; } }
    /// <summary>
    /// Only interfaces that are up are kept, empty addresses are dropped and duplicates removed, so
    /// the array can be empty.
    /// </summary>
    private static string[] Macs() { try { return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(n => n.GetPhysicalAddress().ToString()).Where(x => x.Length > 0).Distinct().ToArray(); } catch { return Array.Empty<string>(); } }
    private async Task<string> PublicIpAsync(CancellationToken token) {
        // The handler's 3-second connect limit bounds the TCP connect alone; the client's infinite
        // timeout leaves the linked 5-second token as the only overall limit.
        using var handler = new SocketsHttpHandler { UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(3) };
        using var lookup = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try { return (await lookup.GetStringAsync("https://api.ipify.org", timeout.Token)).Trim(); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { log.LogWarning("Public IP lookup timed out after 5 seconds; registration will continue without it"); }
        catch (Exception ex) { log.LogWarning(ex, "Public IP lookup failed; registration will continue without it"); }
        return "";
    }
    private Dictionary<string, string>? CustomerRegistration()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElroRex", "customer.json");
        if (!File.Exists(path))
        {
            log.LogWarning("Customer registration file is missing: {CustomerFile}. Device registration will continue without customer information", path);
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var values = new Dictionary<string, string>();
            foreach (var property in new[] { "company_name", "registered_email", "website_url", "phone_number" })
            {
                // Any one of the four fields missing, non-string or blank fails the whole file, so
                // callers get either all four trimmed values or null, never a partial set.
                if (!root.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
                    throw new InvalidDataException("Required customer field '" + property + "' is missing");
                values[property] = value.GetString()!.Trim();
            }
            return values;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Customer registration file is invalid: {CustomerFile}. Device registration will continue without customer information", path);
            return null;
        }
    }
    public async Task<Dictionary<string, object?>> CollectAsync(DeviceIdentity identity, string version, CancellationToken token) {
        var publicIp = await PublicIpAsync(token);
        // Empty WMI or registry results are stored as "" rather than omitted, so every key is
        // always present.
        var data = new Dictionary<string, object?> {
            ["device_uuid"] = identity.Uuid, ["device_secret"] = identity.Secret,
            ["computer_name"] = Environment.MachineName, ["windows_username"] = Environment.UserName,
            ["windows_sid"] = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "",
            ["windows_version"] = Environment.OSVersion.VersionString,
            ["machine_guid"] = RegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
            ["bios_serial"] = Wmi("Win32_BIOS", "SerialNumber"),
            ["motherboard"] = $"{Wmi("Win32_BaseBoard", "Manufacturer")} {Wmi("Win32_BaseBoard", "Product")}".Trim(),
            ["cpu"] = Wmi("Win32_Processor", "Name"),
            ["ram_bytes"] = long.TryParse(Wmi("Win32_ComputerSystem", "TotalPhysicalMemory"), out var ram) ? ram : (object?)null,
            ["disk_model"] = Wmi("Win32_DiskDrive", "Model"), ["disk_serial"] = Wmi("Win32_DiskDrive", "SerialNumber"),
            ["mac_addresses"] = Macs(), ["local_ip"] = LocalIp(), ["public_ip"] = publicIp,
            ["wall_version"] = version,
            ["installation_date"] = File.GetCreationTime(AppContext.BaseDirectory).ToString("yyyy-MM-dd HH:mm:ss")
        };
        var customer = CustomerRegistration();
        if (customer != null)
            foreach (var field in customer) data[field.Key] = field.Value;
        return data;
    }
    public async Task<(string localIp, string publicIp)> NetworkAsync(CancellationToken token) => (LocalIp(), await PublicIpAsync(token));
}
