using System.Text.RegularExpressions;
using AddonGateway.Core.Server.Models;

namespace AddonGateway.Core.Server;

/// <summary>
/// String formatter that replaces template placeholders
/// like {sn}, {price}, {nominal}, {refid} with raw command values and JSON API payload elements.
/// </summary>
public sealed class RensavoResponseFormatter
{
    // Placeholder matching pattern e.g. {product_id}, {nominal}, {response.data.sn}
    private static readonly Regex PlaceholderRegex = new(@"\{(?<key>[a-zA-Z0-9_\.]+)\}", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Formats the response template by replacing placeholders with request values
    /// and flattened/dotted JSON response fields.
    /// </summary>
    /// <param name="template">The response template configured in JSON Recipe (e.g. "{refid} SUKSES SN:{sn}").</param>
    /// <param name="request">The original <see cref="RensavoTransactionRequest"/>.</param>
    /// <param name="responseData">Flattened dictionary of JSON response fields returned by the upstream API.</param>
    /// <returns>The formatted RensaVo string.</returns>
    public string Format(string template, RensavoTransactionRequest request, IDictionary<string, string>? responseData = null)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return string.Empty;
        }

        // Build dynamic placeholder dictionary from request parameters and response metadata
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // 1. Service & Command Request Parameters (e.g. nominal, tujuan, refid, command)
        foreach (var (key, value) in request.Parameters)
        {
            // Raw captured groups go in first so the canonical overrides below replace them.
            lookup[key] = value;
        }

        // Override with canonical resolved values
        lookup["nominal"] = request.Nominal.ToString();
        // The one resolved destination is exposed under all four synonyms, whichever group
        // supplied it.
        lookup["tujuan"] = request.Destination;
        lookup["idpel"] = request.Destination;
        lookup["msisdn"] = request.Destination;
        lookup["hp"] = request.Destination;
        lookup["refid"] = request.RefId;
        lookup["metode"] = request.Method;
        lookup["command"] = request.CommandType;

        // 2. Upstream API Response Fields (overriding parameters if field names collide)
        if (responseData is not null)
        {
            foreach (var (key, value) in responseData)
            {
                // Upstream fields override request values of the same name, e.g. a response
                // "refid" replaces the request's.
                lookup[key] = value;

                // If key is dotted (e.g. "data.serial_number"), also add short key ("serial_number") for template lookup convenience
                if (key.Contains('.'))
                {
                    var shortKey = key[(key.LastIndexOf('.') + 1)..];
                    // TryAdd means the first dotted key with a given suffix wins, and a full key
                    // that already exists keeps its value; "a.sn" and then "b.sn" leave "{sn}" as
                    // the value of "a.sn".
                    lookup.TryAdd(shortKey, value);
                }
            }
        }

        // 3. Perform regex substitution
        return PlaceholderRegex.Replace(template, match =>
        {
            string placeholderKey = match.Groups["key"].Value;

            if (lookup.TryGetValue(placeholderKey, out string? replacementValue))
            {
                return replacementValue;
            }

            // Remove unresolved placeholder
            return string.Empty;
        });
    }

    /// <summary>
    /// Generates a standardized error string if an adapter throws an exception or provider returns failure.
    /// </summary>
    public string FormatGenericError(string rawCommand, string errorMessage, string refId = "")
    {
        // The " R#" suffix is added only when a reference is given, so an empty refId leaves no
        // trailing marker.
        var refPart = string.IsNullOrEmpty(refId) ? string.Empty : $" R#{refId}";
        return $"GAGAL Perintah '{rawCommand}', Ket: {errorMessage}{refPart}";
    }
}
