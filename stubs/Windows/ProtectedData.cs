// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the service only off Windows.
// It encrypts with AES-GCM under a key derived from /etc/machine-id, so the data is bound to this machine,
// and damaged data fails with CryptographicException as DPAPI does.
using System.Text;
namespace System.Security.Cryptography;
public enum DataProtectionScope { CurrentUser, LocalMachine }
public static class ProtectedData {
    private const int NonceSize = 12, TagSize = 16;
    private static byte[] Key(DataProtectionScope scope) {
        var machine = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        return SHA256.HashData(Encoding.UTF8.GetBytes($"ElroRex DPAPI stand-in:{scope}:{machine}"));
    }
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) {
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }
}
