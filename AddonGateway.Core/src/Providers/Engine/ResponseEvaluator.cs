using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AddonGateway.Core.Providers.Engine;

/// <summary>
/// Evaluator for parsing remote JSON responses and extracting values via JSONPath mapping.
/// </summary>
public sealed class ResponseEvaluator
{
    /// <summary>
    /// Evaluates the JSON response body and extracts values matching the configured response_mapping paths.
    /// </summary>
    public Dictionary<string, string> ExtractMappings(string? responseJson, IDictionary<string, string> responseMapping, string? stepPrefix = null)
    {
        var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(responseJson) || responseMapping.Count == 0)
            return results;

        try
        {
            // Dates are left unparsed, so a timestamp string keeps its original text and offset.
            using var reader = new JsonTextReader(new StringReader(responseJson)) { DateParseHandling = DateParseHandling.None };
            var root = JToken.ReadFrom(reader);

            // Later mappings overwrite earlier ones with the same key. Paths that select nothing
            // or JSON null, are malformed or select several tokens are left out of the results.
            foreach (var (key, jsonPath) in responseMapping)
            {
                var normalizedPath = NormalizeJsonPath(jsonPath);
                JToken? extractedToken;
                try
                {
                    extractedToken = root.SelectToken(normalizedPath);
                }
                catch (JsonException)
                {
                    continue;
                }

                if (extractedToken != null && extractedToken.Type != JTokenType.Null)
                {
                    // Objects and arrays are stored as their JSON text, not flattened.
                    string value = extractedToken.ToString();
                    results[key] = value;

                    // Store with step namespace prefix if provided (e.g. "step_login.token")
                    if (!string.IsNullOrEmpty(stepPrefix))
                    {
                        // With prefix "step_login" and key "token", both "token" and
                        // "step_login.token" are stored.
                        results[$"{stepPrefix}.{key}"] = value;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // If response is not valid JSON, skip JSON mapping extraction
        }

        return results;
    }

    /// <summary>
    /// Extracts a human-readable error message from a failed provider response.
    /// </summary>
    public string ExtractErrorMessage(string? responseJson, string fallbackError = "Unknown provider error")
    {
        if (string.IsNullOrWhiteSpace(responseJson))
            return fallbackError;

        try
        {
            var root = JToken.Parse(responseJson);

            // Check common standard API error containers
            foreach (var path in StandardErrorPaths)
            {
                // Each path is tried as given and then with "$." prefixed, in the listed order;
                // the first non-blank value wins.
                var errorToken = root.SelectToken(path) ?? root.SelectToken($"$.{path}");
                if (errorToken != null && errorToken.Type != JTokenType.Null)
                {
                    var msg = errorToken.ToString();
                    if (!string.IsNullOrWhiteSpace(msg))
                        return msg;
                }
            }
        }
        catch (JsonException)
        {
            // Raw non-JSON body (e.g. HTML error page)
            var snippet = responseJson.Length > 200 ? responseJson[..200] + "..." : responseJson;
            // Non-JSON bodies are cut to 200 characters, so an HTML page of 5000 characters yields
            // its first 200 plus "...".
            return $"{fallbackError} (Raw: {snippet.Trim()})";
        }

        return fallbackError;
    }

    private static string NormalizeJsonPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "$";

        var cleanPath = path.Trim();
        // A path already rooted with '$' or starting with '[' is kept; anything else is rooted at
        // "$.", and a blank path selects the whole document.
        if (!cleanPath.StartsWith('$') && !cleanPath.StartsWith('['))
        {
            return $"$.{cleanPath}";
        }

        return cleanPath;
    }

    /// <summary>
    /// The order matters: "error.message" is checked before "error", so a nested message takes
    /// priority over the whole error object.
    /// </summary>
    private static readonly string[] StandardErrorPaths =
    [
        "error.message",
        "data.error_description",
        "error_description",
        "message",
        "msg",
        "error",
        "status_message",
        "status.message"
    ];
}
