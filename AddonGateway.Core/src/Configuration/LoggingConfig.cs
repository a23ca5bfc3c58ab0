namespace AddonGateway.Core.Configuration;

/// <summary>
/// Logging and diagnostic settings for the Serilog console and rolling file sinks.
/// </summary>
public sealed class LoggingConfig
{
    public const string SectionName = "Logging";

    /// <summary>
    /// Minimum Serilog level name (e.g. Debug, Information, Warning).
    /// </summary>
    public string LogLevel { get; set; } = "Information";

    /// <summary>
    /// Log file path; the daily rolling sink inserts the date before the extension.
    /// </summary>
    public string LogFilePath { get; set; } = "logs/gateway-.log";

    /// <summary>
    /// Number of daily log files to keep.
    /// </summary>
    public int RetainDays { get; set; } = 7;
}
