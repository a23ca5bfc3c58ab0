using Newtonsoft.Json;

namespace AddonGateway.Core.Providers.Models;

/// <summary>
/// Configuration defining how session tokens are retrieved and injected into downstream HTTP headers.
/// </summary>
public sealed class SessionManagementConfig
{
    /// <summary>
    /// This defaults to COOKIE_AND_BEARER when the recipe omits "auth_type".
    /// </summary>
    [JsonProperty("auth_type")]
    public string AuthType { get; set; } = "COOKIE_AND_BEARER";

    /// <summary>
    /// This is optional; null means no storage key is configured.
    /// </summary>
    [JsonProperty("token_storage_key")]
    public string? TokenStorageKey { get; set; }

    [JsonProperty("cookie_domain")]
    public string? CookieDomain { get; set; }
}
