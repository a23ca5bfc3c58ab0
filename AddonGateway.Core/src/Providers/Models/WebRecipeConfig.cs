/*
 * Root recipe for a web-portal provider, bound from snake_case JSON keys. Nested sections and
 * dictionaries start as empty instances, so a section absent from the JSON leaves a usable default
 * rather than null.
 */
using Newtonsoft.Json;

namespace AddonGateway.Core.Providers.Models;

/// <summary>
/// Root configuration model for a declarative web portal provider (WEB_PORTAL).
/// </summary>
public sealed class WebRecipeConfig
{
    [JsonProperty("provider_id")]
    public string ProviderId { get; set; } = string.Empty;

    [JsonProperty("provider_name")]
    public string ProviderName { get; set; } = string.Empty;

    [JsonProperty("channel_type")]
    public string ChannelType { get; set; } = "WEB_PORTAL";

    [JsonProperty("login_url")]
    public string LoginUrl { get; set; } = string.Empty;

    [JsonProperty("base_url")]
    public string BaseUrl { get; set; } = string.Empty;

    [JsonProperty("session_management")]
    public SessionManagementConfig SessionManagement { get; set; } = new();

    [JsonProperty("default_headers")]
    public Dictionary<string, string> DefaultHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a step name to its PipelineStep; names are compared case-insensitively when the
    /// deserializer fills this initial dictionary.
    /// </summary>
    [JsonProperty("pipeline")]
    public Dictionary<string, PipelineStep> Pipeline { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds reply templates keyed by command pattern.
    /// </summary>
    [JsonProperty("rensavo_mapping")]
    public RensavoMappingConfig RensavoMapping { get; set; } = new();
}
