namespace AddonGateway.Core.Configuration;

/// <summary>
/// Security settings including IP filtering and machine fingerprinting.
/// </summary>
public sealed class SecurityConfig
{
    public const string SectionName = "Security";

    /// <summary>
    /// Enable or disable IP whitelisting filter.
    /// </summary>
    public bool EnableIpFilter { get; set; } = true;

    /// <summary>
    /// Salt string used to compute cryptographic machine-fingerprint (HWID).
    /// </summary>
    public string HwidSalt { get; set; } = "YOUR-HWID-SALT";

    /// <summary>
    /// Verify NTP or internet time before validating license expiration.
    /// </summary>
    public bool EnforceTrustedTime { get; set; } = true;

    /// <summary>
    /// Grace period hours if NTP server is unreachable.
    /// </summary>
    public int OfflineGracePeriodHours { get; set; } = 24;
}
