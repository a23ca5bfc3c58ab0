using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AddonGateway.Core.Providers.Engine;

/// <summary>
/// Template engine using a compiled regex for placeholder string interpolation.
/// </summary>
public sealed class TemplateEngine
{
    /// <summary>
    /// Keys allow only letters, digits, '_' and '.'; a placeholder containing '-' or spaces is left
    /// untouched.
    /// </summary>
    private static readonly Regex PlaceholderRegex = new(@"\{(?<key>[a-zA-Z0-9_\.]+)\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Interpolates placeholders in the form {key} using values from the provided context dictionary.
    /// </summary>
    public string RenderString(string input, IDictionary<string, string> context)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        return PlaceholderRegex.Replace(input, match =>
        {
            var key = match.Groups["key"].Value;
            // The full key is tried first; only when it is absent is the part after the last dot
            // used.
            if (context.TryGetValue(key, out var value))
                return value;

            // Fall back to the suffix after the last dot (e.g. steps.INQ.ext_trxid -> ext_trxid)
            if (key.Contains('.'))
            {
                // For "steps.INQ.ext_trxid" the fallback key is "ext_trxid", so identically named
                // values from different steps collide.
                var suffixKey = key[(key.LastIndexOf('.') + 1)..];
                if (context.TryGetValue(suffixKey, out var suffixValue))
                    return suffixValue;
            }

            // Degrade gracefully by returning the raw placeholder if no value exists
            return match.Value;
        });
    }

    /// <summary>
    /// Renders a header dictionary, interpolating all placeholders.
    /// </summary>
    public Dictionary<string, string> RenderHeaders(IDictionary<string, string>? headers, IDictionary<string, string> context)
    {
        var rendered = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (headers == null)
            return rendered;

        foreach (var (key, value) in headers)
        {
            rendered[key] = RenderString(value, context);
        }

        return rendered;
    }

    /// <summary>
    /// Recursively clones a JSON payload template and interpolates string values containing placeholders.
    /// </summary>
    public JToken? RenderJson(JToken? template, IDictionary<string, string> context)
    {
        if (template == null)
            return null;

        // Deep clone to avoid mutating the base configuration template
        var clone = template.DeepClone();
        InterpolateToken(clone, context);
        return clone;
    }

    private void InterpolateToken(JToken token, IDictionary<string, string> context)
    {
        if (token is JObject obj)
        {
            // Properties are copied to a list first because assigning property.Value while
            // enumerating would modify the live collection.
            foreach (var property in obj.Properties().ToList())
            {
                if (property.Value is JValue value && value.Type == JTokenType.String)
                {
                    var rawString = value.Value<string>()!;
                    property.Value = ResolveJValue(rawString, context);
                }
                else
                {
                    InterpolateToken(property.Value, context);
                }
            }
        }
        else if (token is JArray array)
        {
            for (int i = 0; i < array.Count; i++)
            {
                if (array[i] is JValue value && value.Type == JTokenType.String)
                {
                    var rawString = value.Value<string>()!;
                    array[i] = ResolveJValue(rawString, context);
                }
                else
                {
                    InterpolateToken(array[i], context);
                }
            }
        }
    }

    /// <summary>
    /// Resolves string values within JSON. If the value is exactly a single placeholder (e.g. "{price}"), 
    /// it resolves into its native JSON type (number, bool). Otherwise, it performs string interpolation.
    /// </summary>
    private JToken ResolveJValue(string rawString, IDictionary<string, string> context)
    {
        if (string.IsNullOrEmpty(rawString))
            return new JValue(string.Empty);

        var trimmed = rawString.Trim();
        var match = PlaceholderRegex.Match(trimmed);

        // Check if value is exactly a single placeholder (e.g. "{INQ_QTY}")
        if (match.Success && match.Length == trimmed.Length)
        {
            var key = match.Groups["key"].Value;
            
            // Try to find exact key or suffix after dot (e.g. steps.INQ.ext_trxid -> ext_trxid)
            var effectiveLookupKey = key;
            if (!context.ContainsKey(effectiveLookupKey) && key.Contains('.'))
            {
                effectiveLookupKey = key[(key.LastIndexOf('.') + 1)..];
            }

            if (context.TryGetValue(effectiveLookupKey, out var resolved))
            {
                // Try to parse as long (treat as string if it starts with 0)
                if (!(resolved.Length > 1 && resolved[0] == '0') && long.TryParse(resolved, out var longVal))
                    return new JValue(longVal);

                // Try to parse as bool
                if (bool.TryParse(resolved, out var boolVal))
                    return new JValue(boolVal);

                // Values that are neither a long nor a bool, such as "12.5", stay strings.
                return new JValue(resolved);
            }
        }

        // Otherwise, perform standard string interpolation
        return new JValue(RenderString(rawString, context));
    }
}
