/*
 * Loads or creates the persistent device identity, a UUID plus random secret, stored in a
 * machine-bound DPAPI-protected file beside customer.json. It also derives the HMAC-SHA256 request
 * signature from that identity and a timestamp.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace ElroRex.Service;
public sealed record DeviceIdentity(string Uuid, string Secret);
public sealed class DeviceIdentityStore {
    private readonly string _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElroRex");
    public DeviceIdentity LoadOrCreate() {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, "identity.dat");
        // An unreadable or incomplete existing file throws instead of falling through, so a new
        // identity is never silently minted over an old one.
        if (File.Exists(path)) {
            try {
                var protectedBytes = File.ReadAllBytes(path);
                // LocalMachine scope lets any account on this machine decrypt the file, so the
                // service account can read it, but a copy moved to another machine cannot.
                var json = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
                var identity = JsonSerializer.Deserialize<DeviceIdentity>(json);
                if (identity is null || string.IsNullOrWhiteSpace(identity.Uuid) || string.IsNullOrWhiteSpace(identity.Secret)) throw new InvalidDataException("ElroRex device identity is incomplete.");
                return identity;
            } catch (Exception ex) when (ex is CryptographicException or JsonException or InvalidDataException) {
                throw new InvalidDataException("The existing ElroRex device identity could not be read. Repair it instead of creating a duplicate registration.", ex);
            }
        }
        var customer = Path.Combine(_directory, "customer.json");
        // A new identity is created only after customer.json exists, tying first creation to a
        // completed install.
        if (!File.Exists(customer)) {
            throw new InvalidDataException("ElroRex registration information is missing. Run the installer before creating a device identity.");
        }
        // 32 random bytes encode to a 44-character Base64 secret.
        var newIdentity = new DeviceIdentity(Guid.NewGuid().ToString(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(newIdentity);
        File.WriteAllBytes(path, ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine));
        // Hiding the file is best effort; failure leaves the identity usable.
        try { File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System); } catch { }
        return newIdentity;
    }
    public static string Signature(DeviceIdentity identity, long timestamp) {
        // The key is the UTF-8 bytes of the Base64 text itself, not the decoded bytes. For UUID
        // "abc" and timestamp 42 the message is "abc:42", giving 64 lowercase hex characters.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(identity.Secret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{identity.Uuid}:{timestamp}"))).ToLowerInvariant();
    }
}
