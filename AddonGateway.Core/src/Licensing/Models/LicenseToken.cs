using System;
using System.Text;
using Newtonsoft.Json;

namespace AddonGateway.Core.Licensing.Models;

/// <summary>
/// Represents a fully parsed license token (Payload + RSA Signature).
/// </summary>
public sealed class LicenseToken
{
    /// <summary>
    /// The decoded JSON payload.
    /// </summary>
    public LicensePayload Payload { get; set; } = new();

    /// <summary>
    /// The Base64-encoded RSA-SHA256 digital signature of the RawPayloadJson.
    /// </summary>
    public string SignatureBase64 { get; set; } = string.Empty;

    /// <summary>
    /// The complete raw token string formatted as: Base64(PayloadJson).Base64(Signature).
    /// </summary>
    public string RawToken { get; set; } = string.Empty;

    /// <summary>
    /// The raw original payload JSON characters.
    /// </summary>
    public string RawPayloadJson { get; set; } = string.Empty;

    /// <summary>
    /// Retrieves the raw, unmodified payload characters for accurate RSA cryptographic signature validation.
    /// </summary>
    public string GetCanonicalPayloadJson() => string.IsNullOrEmpty(RawPayloadJson)
        ? JsonConvert.SerializeObject(Payload, Formatting.None)
        : RawPayloadJson;

    /// <summary>
    /// Constructs a complete raw token string from a payload object and base64 RSA-SHA256 signature string.
    /// </summary>
    public static string CreateRawToken(LicensePayload payload, string signatureBase64)
    {
        // Serialization here must produce the same bytes that were signed. Otherwise the signature
        // will not verify against RawPayloadJson after Parse.
        var json = JsonConvert.SerializeObject(payload, Formatting.None);
        var encodedPayload = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        return $"{encodedPayload}.{signatureBase64}";
    }

    /// <summary>
    /// Parses a raw license string (Base64(Payload).Base64(Signature)) into a LicenseToken.
    /// </summary>
    public static LicenseToken? Parse(string rawToken)
    {
        if (string.IsNullOrWhiteSpace(rawToken)) return null;

        // A token must have exactly one '.'. Base64 never contains '.', so any other count means
        // the token is malformed.
        var parts = rawToken.Trim().Split('.');
        if (parts.Length != 2) return null;

        // Bad Base64 or bad JSON gives null instead of an exception, so callers only need to check
        // for null.
        try
        {
            var payloadBytes = Convert.FromBase64String(parts[0]);
            var payloadJson = Encoding.UTF8.GetString(payloadBytes);
            var payloadObj = JsonConvert.DeserializeObject<LicensePayload>(payloadJson);
            if (payloadObj == null) return null;

            return new LicenseToken
            {
                Payload = payloadObj,
                SignatureBase64 = parts[1],
                RawToken = rawToken.Trim(),
                RawPayloadJson = payloadJson
            };
        }
        catch
        {
            return null;
        }
    }
}
