// Stands in for Windows' Data Protection API on Linux: AES-GCM with a key derived from this machine's id (the registry stand-in's MachineGuid).
using Microsoft.Win32;

namespace System.Security.Cryptography;

internal static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    /// <summary>
    /// scope is ignored in this stub and the key is always machine-wide, unlike Windows, where
    /// CurrentUser data can be unprotected only by that user.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, NonceSize));
        using var aes = new AesGcm(MachineKey(), TagSize);
        aes.Encrypt(output.AsSpan(0, NonceSize), userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var output = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(MachineKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), output, optionalEntropy);
        return output;
    }

    private static byte[] MachineKey() =>
        SHA256.HashData(Text.Encoding.UTF8.GetBytes("DPAPI LocalMachine " + (Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography")?.GetValue("MachineGuid") ?? Environment.MachineName)));
}
