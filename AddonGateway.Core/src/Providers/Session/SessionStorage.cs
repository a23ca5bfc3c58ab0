using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace AddonGateway.Core.Providers.Session;

/// <summary>
/// Session storage persistence for dynamic providers using DPAPI encryption.
/// Stores cookies and bearer tokens encrypted on disk and keeps loaded sessions in an in-memory cache.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SessionStorage
{
    /// <summary>
    /// The entropy bytes take part in DPAPI protection, so changing this string makes every
    /// existing session file fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RENSAVO-ADDON-SESSION-SALT-V2");
    private readonly string _storageDirectory;
    private readonly ILogger<SessionStorage> _logger;
    /// <summary>
    /// Keys are matched case-insensitively here, while file names keep the provider id's casing.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionState> _cache = new(StringComparer.OrdinalIgnoreCase);

    public SessionStorage(ILogger<SessionStorage> logger, string? storageDirectory = null)
    {
        _logger = logger;
        _storageDirectory = storageDirectory ?? Path.Combine(AppContext.BaseDirectory, "sessions");

        if (!Directory.Exists(_storageDirectory))
        {
            Directory.CreateDirectory(_storageDirectory);
        }
    }

    /// <summary>
    /// Gets the physical path of the encrypted session file.
    /// </summary>
    public string GetSessionFilePath(string providerId)
    {
        // Each invalid file-name character becomes '_', so distinct ids such as "a/b" and "a:b"
        // map to the same file.
        var sanitized = Path.GetInvalidFileNameChars()
            .Aggregate(providerId, (current, c) => current.Replace(c, '_'));
        return Path.Combine(_storageDirectory, $"session_{sanitized}.dat");
    }

    /// <summary>
    /// Checks if a session file exists for the specified provider.
    /// </summary>
    public bool HasSession(string providerId)
    {
        // The cache is checked first, so this returns true for a session that was saved even if
        // its file has since been removed.
        if (_cache.ContainsKey(providerId))
            return true;
        return File.Exists(GetSessionFilePath(providerId));
    }

    /// <summary>
    /// Encrypts and persists provider session tokens/cookies to disk.
    /// </summary>
    public async Task SaveSessionAsync(SessionState session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (string.IsNullOrWhiteSpace(session.ProviderId))
            throw new ArgumentException("Session ProviderId cannot be empty.", nameof(session));

        // LastUpdated is stamped on the caller's object before the write, so it changes even when
        // the save then fails.
        session.LastUpdated = DateTimeOffset.UtcNow;
        var filePath = GetSessionFilePath(session.ProviderId);

        try
        {
            // The whole session is serialized before protection, so any serializable member of
            // SessionState ends up on disk.
            var json = JsonConvert.SerializeObject(session, Formatting.None);
            var rawBytes = Encoding.UTF8.GetBytes(json);

            // Protect with DPAPI scoped to CurrentUser
            var protectedBytes = ProtectedData.Protect(rawBytes, Entropy, DataProtectionScope.CurrentUser);

            // Write to disk
            await File.WriteAllBytesAsync(filePath, protectedBytes, cancellationToken).ConfigureAwait(false);

            // Update cache after successful write
            _cache[session.ProviderId] = session;

            // The cache is updated only after the file write succeeds, so a failed write leaves
            // the previous cached session in place.
            _logger.LogInformation(
                "Successfully saved encrypted session for provider '{ProviderId}' to {FilePath}",
                session.ProviderId, filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to encrypt and save session for provider '{ProviderId}'", session.ProviderId);
            // The exception is rethrown after logging, so callers must handle save failures
            // themselves.
            throw;
        }
    }

    /// <summary>
    /// Loads cached or decrypts provider tokens/cookies from physical disk.
    /// </summary>
    public async Task<SessionState?> LoadSessionAsync(string providerId, bool forceReload = false, CancellationToken cancellationToken = default)
    {
        // Empty or whitespace ids return null rather than throwing, unlike SaveSessionAsync.
        if (string.IsNullOrWhiteSpace(providerId))
            return null;

        // 1. Try in-memory cache first unless forceReload is specified
        if (!forceReload && _cache.TryGetValue(providerId, out var cached))
        {
            // The cached object is returned as is; changes a caller makes to it show up in later
            // loads until a forced reload.
            return cached;
        }

        var filePath = GetSessionFilePath(providerId);
        if (!File.Exists(filePath))
        {
            _logger.LogDebug("No saved session file found for provider '{ProviderId}' at {FilePath}", providerId, filePath);
            return null;
        }

        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);

            // Decrypt using DPAPI
            var rawBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(rawBytes);

            // A JSON "null" body deserializes to null and falls through to the final return null
            // without logging.
            var session = JsonConvert.DeserializeObject<SessionState>(json);
            if (session != null)
            {
                _cache[providerId] = session;
                _logger.LogInformation("Successfully loaded and decrypted session for provider '{ProviderId}'", providerId);
                return session;
            }
        }
        catch (CryptographicException ex)
        {
            // DPAPI with CurrentUser scope only decrypts for the same Windows user that saved the
            // file.
            _logger.LogError(ex, "Failed to decrypt session file for '{ProviderId}' (corrupted or different Windows user)", providerId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read session file for '{ProviderId}'", providerId);
        }

        // Read, decrypt and parse failures are logged and yield null rather than throwing, so
        // callers cannot tell a bad file from a missing one.
        return null;
    }

    /// <summary>
    /// Deletes the provider session file and its cached entry (e.g. account logout or auth expire wipe).
    /// </summary>
    public Task DeleteSessionAsync(string providerId, CancellationToken cancellationToken = default)
    {
        // The cache entry is removed before the file, so a failed delete still leaves the next
        // load reading the old file.
        _cache.TryRemove(providerId, out _);
        var filePath = GetSessionFilePath(providerId);

        if (File.Exists(filePath))
        {
            try
            {
                File.Delete(filePath);
                _logger.LogInformation("Deleted session file for provider '{ProviderId}'", providerId);
            }
            catch (Exception ex)
            {
                // Delete failures are logged and not rethrown; the returned task still completes
                // normally.
                _logger.LogError(ex, "Failed to delete session file for provider '{ProviderId}'", providerId);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Evicts the entire live session cache.
    /// </summary>
    public void ClearCache()
    {
        // Only the memory cache is cleared; files on disk remain and are reloaded on the next
        // LoadSessionAsync call.
        _cache.Clear();
    }
}
