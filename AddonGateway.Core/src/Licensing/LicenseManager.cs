/*
 * Keeps an in-memory license token and its verification result. Tokens come from three sources: a
 * DPAPI-encrypted file read at start-up, tokens or suspensions pushed over a WebSocket stream, and
 * an HTTP query to the license server keyed by this machine's hardware id. Each candidate goes
 * through the same check chain: RSA signature over the canonical payload, then hardware id match,
 * then expiry against time from TrustedTimeProvider. ApplyTokenAsync adopts and saves a token only
 * when that chain passes. Status updates are published through OnLicenseStatusChanged.
 * InitializeAsync should run first: it loads the cache, sets the initial status, may start a
 * background server sync, and only then starts the stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AddonGateway.Core.Common;
using AddonGateway.Core.Configuration;
using AddonGateway.Core.Licensing.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AddonGateway.Core.Licensing;

/// <summary>
/// Coordinates licensing verification state with persistence and live-push updates.
/// </summary>
public sealed class LicenseManager : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Passed to both Protect and Unprotect, so the two must match. Changing it makes an existing
    /// license.lic undecryptable; loading then returns null and the status becomes Unregistered.
    /// </summary>
    private static readonly byte[] LicenseEntropy = Encoding.UTF8.GetBytes("LICENSE-DPAPI-ENTROPY-PLACEHOLDER");

    /// <summary>
    /// Used only by the constructor without DI. It hands back one shared HttpClient for every name,
    /// so the request time limits in this file come from linked cancellation tokens rather than
    /// client settings.
    /// </summary>
    private sealed class DefaultHttpClientFactory : IHttpClientFactory
    {
        private readonly HttpClient _client = new HttpClient();
        public System.Net.Http.HttpClient CreateClient(string name) => _client;
    }

    private readonly HwidGenerator _hwidGenerator;
    private readonly RsaSignatureVerifier _signatureVerifier;
    private readonly TrustedTimeProvider _timeProvider;
    private readonly WebSocketLicenseStream _webSocketStream;
    private readonly SecurityConfig _securityConfig;
    private readonly LicensingConfig _licensingConfig;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<LicenseManager> _logger;
    private readonly string _licenseFilePath;

    /// <summary>
    /// The currently active/validated license token.
    /// </summary>
    public LicenseToken? CurrentToken { get; private set; }

    /// <summary>
    /// The current license verification result and status.
    /// </summary>
    public LicenseVerificationResult CurrentStatus { get; private set; } =
        LicenseVerificationResult.Invalid(LicenseStatus.Unregistered, "License not yet initialized.");

    /// <summary>
    /// Event raised when the license status changes due to push update or validation.
    /// </summary>
    public event Action<LicenseVerificationResult>? OnLicenseStatusChanged;

    /// <summary>
    /// The license file path is fixed here as license.lic under licenseDirectory, or under the
    /// application base directory when none is given. The stream handlers are wired before
    /// InitializeAsync calls StartAsync.
    /// </summary>
    public LicenseManager(
        HwidGenerator hwidGenerator,
        RsaSignatureVerifier signatureVerifier,
        TrustedTimeProvider timeProvider,
        WebSocketLicenseStream webSocketStream,
        IOptions<SecurityConfig> securityOptions,
        IOptions<LicensingConfig> licensingOptions,
        IHttpClientFactory httpClientFactory,
        ILogger<LicenseManager> logger,
        string? licenseDirectory = null)
    {
        _hwidGenerator = hwidGenerator;
        _signatureVerifier = signatureVerifier;
        _timeProvider = timeProvider;
        _webSocketStream = webSocketStream;
        _securityConfig = securityOptions.Value;
        _licensingConfig = licensingOptions.Value;
        _httpClientFactory = httpClientFactory;
        _logger = logger;

        var baseDir = licenseDirectory ?? AppContext.BaseDirectory;
        _licenseFilePath = Path.Combine(baseDir, "license.lic");

        // Subscribe to live push notifications over WebSockets
        _webSocketStream.OnTokenReceived += async (token) =>
        {
            // Every exception is logged inside the handler, so a bad push never escapes the async
            // lambda the stream invokes.
            try
            {
                _logger.LogInformation("Applying remotely pushed license token...");
                // A blank token throws from ApplyTokenAsync's argument check and lands in the
                // catch below. A token that fails validation returns normally and is only logged
                // by ApplyTokenAsync.
                await ApplyTokenAsync(token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to process remotely pushed license token.");
            }
        };

        _webSocketStream.OnSuspensionReceived += reason =>
        {
            try
            {
                _logger.LogWarning("Remotely received license suspension push. Revoking local license...");
                // Runs synchronously: it clears the token, deletes the cached file and raises the
                // status event.
                SuspendLicense(reason);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to process remotely pushed license suspension.");
            }
        };
    }

    /// <summary>
    /// Backwards-compatible constructor for environments that do not use Dependency Injection.
    /// </summary>
    public LicenseManager(
        HwidGenerator hwidGenerator,
        RsaSignatureVerifier signatureVerifier,
        TrustedTimeProvider timeProvider,
        WebSocketLicenseStream webSocketStream,
        IOptions<SecurityConfig> securityOptions,
        ILogger<LicenseManager> logger,
        string? licenseDirectory = null)
        : this(
            hwidGenerator, signatureVerifier, timeProvider, webSocketStream,
            securityOptions, Options.Create(new LicensingConfig()),
            new DefaultHttpClientFactory(), logger, licenseDirectory)
    {
    }

    /// <summary>
    /// Initializes local manager, loads cached token, sets status, and connects WebSocket stream.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Initializing LicenseManager. Machine HWID: {Hwid}", _hwidGenerator.GetHwid());

        // 1. Load & verify cached token on disk
        var loaded = await LoadCachedTokenAsync(cancellationToken).ConfigureAwait(false);
        // The loaded token becomes CurrentToken before it is validated. An invalid cached token
        // therefore stays in CurrentToken, and RevalidateAsync keeps re-checking it.
        CurrentToken = loaded;

        var validation = await ValidateTokenInternalAsync(CurrentToken, cancellationToken).ConfigureAwait(false);
        CurrentStatus = validation;

        _logger.LogInformation("Initial License Status: {Status} ({Message})",
            CurrentStatus.Status, CurrentStatus.Message);

        OnLicenseStatusChanged?.Invoke(CurrentStatus);

        // A server sync is started only when the cached token did not validate, so a machine with
        // a good cache makes no start-up HTTP call.
        if (!CurrentStatus.IsActive)
        {
            // Fire and forget HTTP sync in the background to avoid delaying host start-up
            _ = Task.Run(async () =>
            {
                try
                {
                    // CancellationToken.None keeps start-up cancellation from aborting this sync.
                    // The HTTP request is still capped at ten seconds inside
                    // SyncLicenseFromServerAsync.
                    await SyncLicenseFromServerAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Background initial license sync failed.");
                }
            });
        }

        // 2. Start stream listener
        await _webSocketStream.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies and saves a new base64-encoded license token pushed from the panel or license manager.
    /// </summary>
    public async Task<LicenseVerificationResult> ApplyTokenAsync(
        string rawToken,
        CancellationToken cancellationToken = default)
    {
        // A null or whitespace token throws ArgumentException instead of returning an invalid
        // result.
        ArgumentException.ThrowIfNullOrWhiteSpace(rawToken);

        // An unparseable token is reported as InvalidSignature, the same status as a forged one.
        var token = LicenseToken.Parse(rawToken);
        if (token is null)
        {
            _logger.LogWarning("Provided license token is malformed.");
            return LicenseVerificationResult.Invalid(LicenseStatus.InvalidSignature, "Malformed license token format.");
        }

        var validation = await ValidateTokenInternalAsync(token, cancellationToken).ConfigureAwait(false);
        // A failing token leaves CurrentToken, CurrentStatus and the cached file untouched and
        // raises no event. Only the returned result tells the caller why it failed.
        if (validation.IsActive)
        {
            CurrentToken = token;
            CurrentStatus = validation;

            // The raw string is stored exactly as verified. A save failure is only logged, so the
            // token is active in memory but may be missing after a restart.
            await SaveCachedTokenAsync(rawToken, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("New license token applied and saved. Valid until: {ExpiresAt}", validation.ExpiresAt);
            OnLicenseStatusChanged?.Invoke(validation);
        }
        else
        {
            _logger.LogWarning("Applied license token is invalid: {Status} - {Message}", validation.Status, validation.Message);
        }

        return validation;
    }

    /// <summary>
    /// Queries the SaaS central license server for this HWID and applies any active license token.
    /// </summary>
    public async Task<LicenseVerificationResult> SyncLicenseFromServerAsync(CancellationToken cancellationToken = default)
    {
        var hwid = _hwidGenerator.GetHwid();
        var baseUrl = _licensingConfig.ServerUrl?.TrimEnd('/');

        // If server URL is default placeholder or empty, skip HTTP sync
        if (string.IsNullOrEmpty(baseUrl) || baseUrl.Contains("domainanda.com"))
        {
            return CurrentStatus;
        }

        // The hardware id is escaped because it goes into the query string.
        var url = $"{baseUrl}/api/v1/client/verify?hwid={Uri.EscapeDataString(hwid)}";
        _logger.LogInformation("Querying server license status from {Url}...", url);

        try
        {
            var client = _httpClientFactory.CreateClient("GatewayClient");
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Caps the request at ten seconds while still honouring the caller's cancellation.
            cts.CancelAfter(TimeSpan.FromSeconds(10));

            using var response = await client.GetAsync(url, cts.Token).ConfigureAwait(false);
            // An HTTP error status leaves local state as it is.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Server returned HTTP {StatusCode} during license sync query.", response.StatusCode);
                return CurrentStatus;
            }

            var json = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            var obj = JObject.Parse(json);

            // Missing fields default to not registered with status "UNREGISTERED".
            var registered = obj["registered"]?.Value<bool>() ?? false;
            var status = obj["status"]?.ToString() ?? "UNREGISTERED";
            var token = obj["token"]?.ToString();

            // Example: {"registered":true,"status":"active","token":"..."} matches because the
            // comparison ignores case. The token then goes through ApplyTokenAsync, which still
            // verifies signature, hardware id and expiry, and it receives the caller's token
            // rather than the ten-second one.
            if (registered && string.Equals(status, "ACTIVE", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(token))
            {
                _logger.LogInformation("Found active license token on server for {Hwid}. Applying...", hwid);
                return await ApplyTokenAsync(token, cancellationToken).ConfigureAwait(false);
            }

            // SUSPENDED revokes the local license whatever the registered flag says.
            if (string.Equals(status, "SUSPENDED", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Server reported license status is SUSPENDED for {Hwid}. Revoking local license.", hwid);
                var message = obj["message"]?.ToString() ?? "Lisensi dinonaktifkan (SUSPENDED) oleh Administrator.";
                SuspendLicense(message);
                return CurrentStatus;
            }

            _logger.LogInformation("Server reported license status as {Status} (registered: {Registered}).", status, registered);
            
            // Other server statuses only replace an already inactive status. For example, if the
            // server says EXPIRED while the local token still validates, nothing changes;
            // otherwise EXPIRED maps to Expired and anything else to Unregistered.
            if (!CurrentStatus.IsActive)
            {
                CurrentStatus = LicenseVerificationResult.Invalid(
                    string.Equals(status, "EXPIRED", StringComparison.OrdinalIgnoreCase) ? LicenseStatus.Expired : LicenseStatus.Unregistered,
                    obj["message"]?.ToString() ?? $"Machine status on server is {status}.");
                OnLicenseStatusChanged?.Invoke(CurrentStatus);
            }
        }
        catch (Exception ex)
        {
            // Network, timeout and JSON errors are logged, and the unchanged status is returned.
            _logger.LogWarning(ex, "Failed to actively query license from server: {Message}", ex.Message);
        }

        return CurrentStatus;
    }

    /// <summary>
    /// Immediately suspends and deletes the cached license token on this machine.
    /// </summary>
    public void SuspendLicense(string? reason = null)
    {
        // The token is cleared before the file is deleted, so the in-memory revocation holds even
        // if deletion fails.
        CurrentToken = null;
        try
        {
            if (File.Exists(_licenseFilePath))
            {
                File.Delete(_licenseFilePath);
                _logger.LogInformation("Local cached license file deleted due to suspension: {Path}", _licenseFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete cached license file upon suspension.");
        }

        // A null or blank reason falls back to the fixed suspension message.
        CurrentStatus = LicenseVerificationResult.Invalid(
            LicenseStatus.Suspended,
            string.IsNullOrWhiteSpace(reason) ? "Lisensi dinonaktifkan (SUSPENDED) oleh Administrator." : reason);

        OnLicenseStatusChanged?.Invoke(CurrentStatus);
    }

    /// <summary>
    /// Re-verifies current status without modifying cached state. Call periodically to detect embedded-time expiry.
    /// </summary>
    public async Task<LicenseVerificationResult> RevalidateAsync(CancellationToken cancellationToken = default)
    {
        // Reruns the full chain, including a trusted-time fetch, against CurrentToken. A null
        // token yields Unregistered. The event fires on every call, even when the status is
        // unchanged.
        var result = await ValidateTokenInternalAsync(CurrentToken, cancellationToken).ConfigureAwait(false);
        CurrentStatus = result;
        OnLicenseStatusChanged?.Invoke(CurrentStatus);
        return CurrentStatus;
    }

    /// <summary>
    /// The signature is checked first, so the hardware id and expiry are read only from a payload
    /// that verified. The time lookup, which may go to the network, comes last.
    /// </summary>
    private async Task<LicenseVerificationResult> ValidateTokenInternalAsync(
        LicenseToken? token,
        CancellationToken cancellationToken)
    {
        if (token is null)
            return LicenseVerificationResult.Invalid(LicenseStatus.Unregistered, "No license installed on this machine.");

        var canonical = token.GetCanonicalPayloadJson();

        // 1. Digital Signature check
        if (!_signatureVerifier.VerifySignature(canonical, token.SignatureBase64))
        {
            return LicenseVerificationResult.Invalid(LicenseStatus.InvalidSignature, "Digital signature verification failed. Token is forged or tampered.");
        }

        // 2. HWID check
        if (!_hwidGenerator.IsMatchingHwid(token.Payload.Hwid))
        {
            var currentHwid = _hwidGenerator.GetHwid();
            return LicenseVerificationResult.Invalid(
                LicenseStatus.InvalidHwid,
                $"License HWID mismatch. Issued for '{token.Payload.Hwid}', but current machine is '{currentHwid}'.");
        }

        // 3. Time validation & Anti-Clock-Tamper checks
        var timeResult = await _timeProvider.GetTrustedTimeAsync(cancellationToken).ConfigureAwait(false);
        if (timeResult.IsFailure)
        {
            // Any time failure is reported as ClockTampered; the provider returns failures from
            // its rollback check.
            return LicenseVerificationResult.Invalid(LicenseStatus.ClockTampered, timeResult.Error);
        }

        var utcNow = timeResult.Value;
        // The comparison is strict, so a token is still valid at exactly its ExpiresAt instant.
        if (utcNow > token.Payload.ExpiresAt)
        {
            return LicenseVerificationResult.Invalid(
                LicenseStatus.Expired,
                $"License expired on {token.Payload.ExpiresAt:yyyy-MM-dd HH:mm:ss} UTC.");
        }

        return LicenseVerificationResult.Valid(token.Payload, utcNow);
    }

    private async Task<LicenseToken?> LoadCachedTokenAsync(CancellationToken cancellationToken)
    {
        // A missing file gives null, which validation turns into Unregistered.
        if (!File.Exists(_licenseFilePath))
            return null;

        try
        {
            var encryptedBytes = await File.ReadAllBytesAsync(_licenseFilePath, cancellationToken).ConfigureAwait(false);
            // CurrentUser scope means only the same user account can decrypt the file. Under
            // another account the call throws, the catch below returns null, and the license reads
            // as Unregistered.
            var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, LicenseEntropy, DataProtectionScope.CurrentUser);
            var rawToken = Encoding.UTF8.GetString(decryptedBytes);

            return LicenseToken.Parse(rawToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load cached license file from {Path}", _licenseFilePath);
            return null;
        }
    }

    private async Task SaveCachedTokenAsync(string rawToken, CancellationToken cancellationToken)
    {
        try
        {
            var dataBytes = Encoding.UTF8.GetBytes(rawToken);
            var encryptedBytes = ProtectedData.Protect(dataBytes, LicenseEntropy, DataProtectionScope.CurrentUser);
            // Overwrites any earlier license file.
            await File.WriteAllBytesAsync(_licenseFilePath, encryptedBytes, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save encrypted license file to {Path}", _licenseFilePath);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _webSocketStream.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Also disposes the signature verifier passed in, so that instance must not be used after this
    /// manager is disposed.
    /// </summary>
    public void Dispose()
    {
        _webSocketStream.Dispose();
        _signatureVerifier.Dispose();
    }
}
