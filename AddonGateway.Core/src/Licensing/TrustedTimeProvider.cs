/*
 * Supplies the current UTC time for license expiry checks and rejects any time more than ten
 * minutes earlier than the latest time already accepted. When EnforceTrustedTime is on, it sends
 * HEAD requests to the license server and then to public sites, takes the Date header of the first
 * that answers, and falls back to the local clock if none does. When it is off, it uses the local
 * clock directly. Every path ends in RecordAndValidateTime, which updates the shared high-water
 * mark _lastRecordedTime under _lock.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AddonGateway.Core.Common;
using AddonGateway.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AddonGateway.Core.Licensing;

/// <summary>
/// Obtains trusted network time (UTC) to prevent local clock rollback tampering.
/// </summary>
public sealed class TrustedTimeProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly SecurityConfig _securityConfig;
    private readonly LicensingConfig _licensingConfig;
    private readonly ILogger<TrustedTimeProvider> _logger;
    /// <summary>
    /// MinValue means nothing has been recorded yet. The mark lives only in this instance's memory,
    /// so the first check after creation always passes.
    /// </summary>
    private DateTimeOffset _lastRecordedTime = DateTimeOffset.MinValue;
    private readonly object _lock = new();

    public TrustedTimeProvider(
        IHttpClientFactory httpClientFactory,
        IOptions<SecurityConfig> securityOptions,
        IOptions<LicensingConfig> licensingOptions,
        ILogger<TrustedTimeProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _securityConfig = securityOptions.Value;
        _licensingConfig = licensingOptions.Value;
        _logger = logger;
    }

    /// <summary>
    /// Retrieves current network UTC time. Falls back to local UTC if offline or unsupported.
    /// </summary>
    public async Task<Result<DateTimeOffset>> GetTrustedTimeAsync(CancellationToken cancellationToken = default)
    {
        if (!_securityConfig.EnforceTrustedTime)
        {
            // Even without network time, the local clock still goes through rollback detection.
            return UpdateAndVerifyLocalTime(DateTimeOffset.UtcNow);
        }

        // Remote time sources (response Date header): license server first, then public fallbacks
        var urls = new[]
        {
            _licensingConfig.ServerUrl,
            "https://www.cloudflare.com",
            "https://www.google.com"
        };

        var client = _httpClientFactory.CreateClient("GatewayClient");

        foreach (var url in urls)
        {
            // An unset license server URL is skipped, so only the public sites are tried.
            if (string.IsNullOrEmpty(url)) continue;

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, url);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each source gets five seconds, so three unreachable sources can add about
                // fifteen seconds before the local fallback.
                cts.CancelAfter(TimeSpan.FromSeconds(5));

                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                // Any response status is accepted as long as it carries a Date header. A response
                // without one moves on to the next source.
                if (response.Headers.Date.HasValue)
                {
                    var trustedTime = response.Headers.Date.Value.ToUniversalTime();
                    _logger.LogDebug("Obtained trusted network time from {Url}: {Time}", url, trustedTime);
                    return RecordAndValidateTime(trustedTime);
                }
            }
            catch (Exception ex)
            {
                // Timeouts and connection errors are logged at debug level only, and the loop
                // moves on to the next source.
                _logger.LogDebug("Could not fetch network time from {Url}: {Message}", url, ex.Message);
            }
        }

        // Fallback to local system time with rollback detection
        _logger.LogWarning("Network time servers unreachable; falling back to local system clock with rollback detection.");
        return UpdateAndVerifyLocalTime(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Checks if the local clock has been modified backwards compared to the last recorded valid trusted time.
    /// </summary>
    public bool IsClockTampered(DateTimeOffset currentTime, out string details)
    {
        // The lock is re-entered when this is called from RecordAndValidateTime, which already
        // holds it. C# locks are re-entrant on the same thread.
        lock (_lock)
        {
            // Allow 10 minutes of clock drift/sync tolerance backwards
            if (_lastRecordedTime != DateTimeOffset.MinValue &&
                currentTime < _lastRecordedTime.AddMinutes(-10))
            {
                details = $"System clock was moved backwards. Current: {currentTime}, Last Valid: {_lastRecordedTime}";
                return true;
            }
            details = string.Empty;
            return false;
        }
    }

    private Result<DateTimeOffset> RecordAndValidateTime(DateTimeOffset time)
    {
        lock (_lock)
        {
            if (IsClockTampered(time, out var details))
            {
                _logger.LogCritical("Clock rollback tampering detected: {Error}", details);
                return Result<DateTimeOffset>.Failure(details);
            }

            // The mark only moves forward. A slightly earlier time inside the tolerance is
            // accepted but does not lower it.
            if (time > _lastRecordedTime)
            {
                _lastRecordedTime = time;
            }
            return Result<DateTimeOffset>.Success(time);
        }
    }

    private Result<DateTimeOffset> UpdateAndVerifyLocalTime(DateTimeOffset localTime)
    {
        // Local times use the same check, so a rolled-back local clock is caught only after this
        // instance has recorded a later network or local time.
        return RecordAndValidateTime(localTime);
    }
}
