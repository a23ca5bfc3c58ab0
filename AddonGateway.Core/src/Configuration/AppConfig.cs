namespace AddonGateway.Core.Configuration;

/// <summary>
/// Root configuration mapped from `appsettings.json`.
/// </summary>
public sealed class AppConfig
{
    /// <summary>
    /// HTTP Listener settings for RensaVo callbacks.
    /// </summary>
    public ServerConfig Server { get; set; } = new();

    /// <summary>
    /// Security settings (IP Filtering, HWID salt, trusted time).
    /// </summary>
    public SecurityConfig Security { get; set; } = new();

    /// <summary>
    /// Licensing Server API settings.
    /// </summary>
    public LicensingConfig Licensing { get; set; } = new();

    /// <summary>
    /// Automated balance keep-alive settings.
    /// </summary>
    public KeepAliveConfig KeepAlive { get; set; } = new();

    /// <summary>
    /// Logging and diagnostic settings.
    /// </summary>
    public LoggingConfig Logging { get; set; } = new();
}

/// <summary>
/// Configures automated background account balance check intervals to prevent session expiration.
/// </summary>
public sealed class KeepAliveConfig
{
    /// <summary>
    /// Each SectionName is the key in appsettings.json that the matching class binds to.
    /// </summary>
    public const string SectionName = "KeepAlive";

    /// <summary>
    /// Enable or disable automated background ping
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Interval in minutes to perform check balance ping (default: 5 minutes)
    /// </summary>
    public int IntervalMinutes { get; set; } = 5;

    /// <summary>
    /// Automatically send balance checks whenever an Rensavo transaction is executed
    /// </summary>
    public bool AutoPingBalance { get; set; } = true;
}
