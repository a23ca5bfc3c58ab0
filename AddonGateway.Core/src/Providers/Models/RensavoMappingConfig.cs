using Newtonsoft.Json;

namespace AddonGateway.Core.Providers.Models;

/// <summary>
/// Mapping rule for direct command pattern to RENSAVO standard reply string format.
/// </summary>
public sealed class RensavoMappingConfig
{
    /// <summary>
    /// This holds a pattern for matching an incoming command; success_reply and failed_reply are
    /// reply templates for that command.
    /// </summary>
    [JsonProperty("command_pattern")]
    public string CommandPattern { get; set; } = string.Empty;

    [JsonProperty("success_reply")]
    public string SuccessReply { get; set; } = string.Empty;

    [JsonProperty("failed_reply")]
    public string FailedReply { get; set; } = string.Empty;
}
