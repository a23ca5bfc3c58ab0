/*
 * One step of a provider pipeline, bound from snake_case JSON keys; a step that gives no method
 * uses POST.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AddonGateway.Core.Providers.Models;

/// <summary>
/// Defines a single execution step within the sequential provider pipeline.
/// </summary>
public sealed class PipelineStep
{
    [JsonProperty("method")]
    public string Method { get; set; } = "POST";

    [JsonProperty("path")]
    public string Path { get; set; } = string.Empty;

    [JsonProperty("headers")]
    public Dictionary<string, string>? Headers { get; set; }

    /// <summary>
    /// Headers and PayloadTemplate have the shapes TemplateEngine.RenderHeaders and RenderJson
    /// accept, and RenderHeaders returns an empty map when Headers is null.
    /// </summary>
    [JsonProperty("payload_template")]
    public JToken? PayloadTemplate { get; set; }

    [JsonProperty("response_mapping")]
    public Dictionary<string, string> ResponseMapping { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
