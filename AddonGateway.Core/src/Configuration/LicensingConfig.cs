namespace AddonGateway.Core.Configuration;

/// <summary>
/// Configuration settings for the Licensing Server API connection.
/// </summary>
public sealed class LicensingConfig
{
    public const string SectionName = "Licensing";

    /// <summary>
    /// The base URL of the shared Licensing Server (e.g. https://license-api.gateway.example).
    /// </summary>
    public string ServerUrl { get; set; } = "https://license-api.gateway.example";

    /// <summary>
    /// The WebSocket real-time push notification channel URL (e.g. wss://license-api.gateway.example/client-stream).
    /// </summary>
    public string WebSocketStreamUrl { get; set; } = "wss://license-api.gateway.example/client-stream";

    /// <summary>
    /// The interval (in seconds) to ping the server to verify real-time license revocation status (default: 300 seconds/5 mins).
    /// </summary>
    public int PingIntervalSeconds { get; set; } = 300;

    /// <summary>
    /// RSA 2048-bit public key string (XML parameter format) used to cryptographically verify digital signatures of license tokens.
    /// </summary>
    public string RsaPublicKeyXml { get; set; } = string.Empty;
}
