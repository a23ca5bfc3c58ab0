using System;

namespace AddonGateway.Core.Licensing.Models;

/// <summary>
/// Detailed result of a license validation operation.
/// </summary>
public sealed class LicenseVerificationResult
{
    /// <summary>
    /// Indicates if the license is valid
    /// </summary>
    public bool IsActive => Status == LicenseStatus.Active;

    /// <summary>
    /// License expiration date
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// Current license status
    /// </summary>
    public LicenseStatus Status { get; init; } = LicenseStatus.Unregistered;
    
    /// <summary>
    /// Associated outlet name
    /// </summary>
    public string OutletName { get; init; } = string.Empty;

    /// <summary>
    /// Status or error description
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Count of days remaining
    /// </summary>
    public int DaysRemaining { get; init; }

    public static LicenseVerificationResult Valid(LicensePayload payload, DateTimeOffset currentTime)
    {
        // Partial days round up and the result is never below 0. For example, 2.1 days left shows
        // as 3, and an expiry already passed shows as 0.
        var days = (int)Math.Max(0, Math.Ceiling((payload.ExpiresAt - currentTime).TotalDays));
        return new LicenseVerificationResult
        {
            Status = LicenseStatus.Active,
            DaysRemaining = days,
            ExpiresAt = payload.ExpiresAt,
            OutletName = payload.OutletName,
            Message = $"License Active ({days} days remaining)"
        };
    }

    /// <summary>
    /// ExpiresAt stays null and DaysRemaining stays 0 on invalid results.
    /// </summary>
    public static LicenseVerificationResult Invalid(LicenseStatus status, string message) => new()
    {
        Status = status,
        Message = message
    };
}
