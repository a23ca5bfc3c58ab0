using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AddonGateway.Core.Configuration;

namespace AddonGateway.Core.Licensing;

/// <summary>
/// Cryptographic verifier for incoming licenses using RSA public key.
/// </summary>
public sealed class RsaSignatureVerifier : IDisposable
{
    private readonly RSA _rsa;
    private readonly ILogger<RsaSignatureVerifier> _logger;

    public RsaSignatureVerifier(IOptions<LicensingConfig> licensingOptions, ILogger<RsaSignatureVerifier> logger)
    {
        _logger = logger;
        // The key object is created even if no key is configured. Until LoadPublicKey succeeds,
        // verification uses RSA.Create's default key, so tokens signed with the real key do not
        // match.
        _rsa = RSA.Create();

        var xml = licensingOptions.Value.RsaPublicKeyXml;
        if (!string.IsNullOrWhiteSpace(xml))
        {
            LoadPublicKey(xml);
        }
    }

    /// <summary>
    /// Loads RSA public key dynamically from PEM (OpenSSL PKCS#8 / SPKI), Base64 (SPKI), or .NET XML format.
    /// </summary>
    public void LoadPublicKey(string publicKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKey);

        try
        {
            var trimmed = publicKey.Trim();
            // Format is detected by content: XML by its root tag, PEM by its BEGIN PUBLIC KEY
            // marker, anything else as base64 DER SPKI.
            if (trimmed.StartsWith("<RSAKeyValue>", StringComparison.OrdinalIgnoreCase))
            {
                _rsa.FromXmlString(trimmed);
            }
            else if (trimmed.Contains("BEGIN PUBLIC KEY", StringComparison.OrdinalIgnoreCase))
            {
                _rsa.ImportFromPem(trimmed.AsSpan());
            }
            else
            {
                // Raw Base64 SubjectPublicKeyInfo (SPKI)
                var der = Convert.FromBase64String(trimmed);
                _rsa.ImportSubjectPublicKeyInfo(der, out _);
            }

            _logger.LogInformation("RSA Public Key loaded successfully for license verification.");
        }
        catch (Exception ex)
        {
            // Parse errors are swallowed and the previous key stays loaded, so a bad key string
            // does not stop start-up.
            _logger.LogError(ex, "Failed to parse and load RSA Public Key: {Message}. Verification will reject unsigned tokens.", ex.Message);
        }
    }

    /// <summary>
    /// Verifies that the signature matches the canonical payload.
    /// </summary>
    public bool VerifySignature(string canonicalPayload, string signatureBase64)
    {
        // Blank input returns false without touching the key.
        if (string.IsNullOrWhiteSpace(canonicalPayload) || string.IsNullOrWhiteSpace(signatureBase64))
            return false;

        try
        {
            var signatureBytes = Convert.FromBase64String(signatureBase64);
            var payloadBytes = Encoding.UTF8.GetBytes(canonicalPayload);

            // Must match SignData exactly: UTF-8 bytes of the same canonical string, SHA-256 and
            // PKCS#1 v1.5 padding.
            return _rsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RSA signature verification threw an exception.");
            return false;
        }
    }

    /// <summary>
    /// Generates a 2048-bit RSA Key Pair dynamically (used by License Manager).
    /// </summary>
    public static (string PublicKeyXml, string PrivateKeyXml) GenerateKeyPair()
    {
        using var rsa = RSA.Create(2048);
        return (rsa.ToXmlString(false), rsa.ToXmlString(true));
    }

    /// <summary>
    /// Signs canonical payload using RSA Private Key (used by License Manager).
    /// </summary>
    public static string SignData(string canonicalPayload, string privateKeyXml)
    {
        using var rsa = RSA.Create();
        rsa.FromXmlString(privateKeyXml);

        var payloadBytes = Encoding.UTF8.GetBytes(canonicalPayload);
        var signature = rsa.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        return Convert.ToBase64String(signature);
    }

    public void Dispose()
    {
        _rsa.Dispose();
    }
}
