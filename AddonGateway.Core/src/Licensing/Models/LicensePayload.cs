using System;
using Newtonsoft.Json;

namespace AddonGateway.Core.Licensing.Models;

/// <summary>
/// Represents the contents of a cryptographically signed License Token.
/// </summary>
public sealed class LicensePayload
{
    /// <summary>
    /// The cryptographic HWID registered for this outlet device.
    /// </summary>
    [JsonProperty("hwid")]
    public string Hwid { get; set; } = string.Empty;

    /// <summary>
    /// Friendly display name of the serviced outlet.
    /// </summary>
    [JsonProperty("outlet_name")]
    public string OutletName { get; set; } = "Outlet";

    /// <summary>
    /// The computer hostname where the license is activated.
    /// </summary>
    [JsonProperty("machine_name")]
    public string MachineName { get; set; } = string.Empty;

    /// <summary>
    /// Plan type identifier (e.g. "1_MONTH").
    /// </summary>
    [JsonProperty("plan_type")]
    public string PlanType { get; set; } = "1_MONTH";

    /// <summary>
    /// Time when the license was issued.
    /// </summary>
    [JsonProperty("issued_at")]
    public DateTimeOffset IssuedAt { get; set; }

    /// <summary>
    /// Expiration time of this plan.
    /// </summary>
    [JsonProperty("expires_at")]
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// Unique nonce string of this token.
    /// </summary>
    [JsonProperty("nonce")]
    public string Nonce { get; set; } = Guid.NewGuid().ToString("N");
}
