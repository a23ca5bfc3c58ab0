// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) on systems other than
// Windows, where the real package throws PlatformNotSupportedException. Compiled into Core only
// off Windows (see AddonGateway.Core.csproj). It encrypts with AES-GCM under a key derived from
// the entropy and the current user (or the machine name for LocalMachine scope).
using System.Text;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is too short to be protected data.");
        }

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        // Throws AuthenticationTagMismatchException (a CryptographicException) on other entropy,
        // another user or tampered bytes.
        aes.Decrypt(
            encryptedData.AsSpan(0, NonceSize),
            encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize),
            plain);
        return plain;
    }

    private static byte[] DeriveKey(byte[]? entropy, DataProtectionScope scope)
    {
        var owner = scope == DataProtectionScope.LocalMachine
            ? "machine:" + Environment.MachineName
            : "user:" + Environment.UserName + "@" + Environment.MachineName;
        return HMACSHA256.HashData(Encoding.UTF8.GetBytes(owner), entropy ?? []);
    }
}
