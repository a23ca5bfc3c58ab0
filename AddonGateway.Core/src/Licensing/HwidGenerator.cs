using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AddonGateway.Core.Configuration;

namespace AddonGateway.Core.Licensing;

/// <summary>
/// Hardware ID (HWID) generator that pulls physical machine identifiers (CPU, Motherboard,
/// Primary Disk) and computes a SHA256-based fingerprint.
/// Ensures hardware-locked licensing safety.
/// </summary>
public sealed class HwidGenerator
{
    private readonly SecurityConfig _securityConfig;
    private readonly ILogger<HwidGenerator> _logger;
    private string? _cachedHwid;

    public HwidGenerator(IOptions<SecurityConfig> securityOptions, ILogger<HwidGenerator> logger)
    {
        _securityConfig = securityOptions.Value;
        _logger = logger;
    }

    /// <summary>
    /// Gets the active computed unique HWID fingerprint.
    /// </summary>
    /// <returns>Hardware-locked fingerprint string.</returns>
    public string GetHwid()
    {
        // The first value found is reused for the lifetime of this instance.
        if (!string.IsNullOrEmpty(_cachedHwid))
        {
            return _cachedHwid;
        }

        var persistPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "hwid.dat");
        if (System.IO.File.Exists(persistPath))
        {
            try
            {
                var persisted = System.IO.File.ReadAllText(persistPath).Trim();
                // A valid fingerprint is exactly 24 characters: "HWID-" (5) plus four 4-character
                // groups (16) plus three dashes (3). A file that does not match is ignored and
                // regenerated.
                if (persisted.StartsWith("HWID-", StringComparison.OrdinalIgnoreCase) && persisted.Length == 24)
                {
                    _cachedHwid = persisted.ToUpperInvariant();
                    _logger.LogInformation("Loaded persisted Hardware Identification Fingerprint: {Hwid}", _cachedHwid);
                    return _cachedHwid;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to read persisted hwid.dat; generating fresh.");
            }
        }

        // Active calculation using registered salt
        _cachedHwid = GenerateHwidInternal(_securityConfig.HwidSalt);

        _logger.LogInformation("Generated Hardware Identification Fingerprint: {Hwid}", _cachedHwid);

        // Persist fresh computed HWID to prevent subsequent cold-start mismatches
        try
        {
            // Once written, the stored value takes precedence on later starts, even if hardware
            // reads later come back different or fall back to generic values.
            System.IO.File.WriteAllText(persistPath, _cachedHwid);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to persist initial hwid.dat.");
        }

        return _cachedHwid;
    }

    /// <summary>
    /// Assigns a permanent, pre-approved HWID fingerprint.
    /// </summary>
    /// <param name="hwid">Pre-approved HWID fingerprint.</param>
    public void SetHwid(string hwid)
    {
        if (string.IsNullOrWhiteSpace(hwid))
        {
            return;
        }

        // No format check is made here. However, on the next start GetHwid only accepts the stored
        // file if it passes the "HWID-" and length check.
        _cachedHwid = hwid.Trim().ToUpperInvariant();

        // Save to physical file for persistence across restarts
        try
        {
            var persistPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "hwid.dat");
            System.IO.File.WriteAllText(persistPath, _cachedHwid);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to persist hwid.dat.");
        }
    }

    /// <summary>
    /// Checks if the given candidate HWID matches the dynamically calculated HWID,
    /// or any of the compatible HWID variants.
    /// </summary>
    /// <param name="candidateHwid">Candidate HWID to verify.</param>
    /// <returns>True if candidate matches valid machine hardware fingerprint algorithms.</returns>
    public bool IsMatchingHwid(string candidateHwid)
    {
        if (string.IsNullOrWhiteSpace(candidateHwid))
        {
            return false;
        }

        // Check cached and original salt hash
        var current = GetHwid();
        if (string.Equals(current, candidateHwid, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Check alternate formatting variants
        foreach (var variant in GetMachineHwidVariants())
        {
            if (string.Equals(variant, candidateHwid, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("Alternate machine HWID variant matched candidate '{Candidate}'. Locking in HWID.", candidateHwid);
                // After a variant matches, it replaces the cached and stored fingerprint. From
                // then on, GetHwid returns this candidate directly.
                SetHwid(candidateHwid); // Persist and lock in
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Generates HWID using a custom salt.
    /// Does not override the cached/locked server HWID.
    /// </summary>
    public string GenerateHwid(string salt)
    {
        // Unlike GetHwid, this neither reads nor writes the cache or the stored file.
        return GenerateHwidInternal(salt);
    }

    /// <summary>
    /// Gets all valid alternate machine HWID formats, covering cases where some
    /// hardware identifiers could not be resolved.
    /// </summary>
    /// <returns>Enumerable list of compatible HWID fingerprints.</returns>
    public IEnumerable<string> GetMachineHwidVariants()
    {
        // The set removes duplicates. When no hardware reads succeed, the original and all-generic
        // variants are the same string.
        var variants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var salt = _securityConfig.HwidSalt;

        // Original variant
        variants.Add(GenerateHwidInternal(salt));

        // Fully generic format: CPU_GENERIC#MB_GENERIC#DISK_GENERIC#hostname#salt
        var linuxFallbackKey = $"CPU_GENERIC#MB_GENERIC#DISK_GENERIC#{Environment.MachineName}#{salt}";
        // This covers machines where every WMI query fails. Only the host name and salt then vary.
        variants.Add(ComputeHashKey(linuxFallbackKey));

        // Variant without disk serial
        var actualCpu = GetWmiProperty("Win32_Processor", "ProcessorId") ?? "CPU_GENERIC";
        var actualBaseboard = GetWmiProperty("Win32_BaseBoard", "SerialNumber") ?? "MB_GENERIC";
        var actualMachine = Environment.MachineName;
        // This covers a disk serial that could not be read while CPU and board values could.
        variants.Add(ComputeHashKey($"{actualCpu}#{actualBaseboard}#DISK_GENERIC#{actualMachine}#{salt}"));

        return variants;
    }

    private string GenerateHwidInternal(string salt)
    {
        var cpuSerial = GetWmiProperty("Win32_Processor", "ProcessorId") ?? "CPU_GENERIC";
        var motherboardSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber") ?? "MB_GENERIC";
        var diskSerial = GetPrimaryDiskSerial() ?? "DISK_GENERIC";
        var machineName = Environment.MachineName;

        // The host name and salt are part of the key, so renaming the machine or changing the salt
        // gives a different fingerprint.
        var compositeKey = $"{cpuSerial}#{motherboardSerial}#{diskSerial}#{machineName}#{salt}";
        return ComputeHashKey(compositeKey);
    }

    private static string ComputeHashKey(string compositeKey)
    {
        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(compositeKey));
        // Only the first 16 hex characters (8 of the 32 digest bytes) end up in the fingerprint.
        var rawHwid = Convert.ToHexString(hashBytes).ToUpperInvariant();

        // Format hardware identification: HWID-XXXX-XXXX-XXXX-XXXX
        return $"HWID-{rawHwid.Substring(0, 4)}-{rawHwid.Substring(4, 4)}-{rawHwid.Substring(8, 4)}-{rawHwid.Substring(12, 4)}";
    }

    private string? GetWmiProperty(string table, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {table}");
            using var collection = searcher.Get();
            // The first non-empty value in enumeration order is used, so machines with several
            // processors or boards yield a single value.
            foreach (var obj in collection)
            {
                var value = obj[property]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
        }
        catch (Exception ex)
        {
            // Any WMI error, including running without WMI support, returns null. The caller then
            // substitutes a generic value.
            _logger.LogDebug(ex, "WMI query for {Table}.{Property} failed; falling back.", table, property);
        }
        return null;
    }

    private string? GetPrimaryDiskSerial()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive");
            using var collection = searcher.Get();
            // Only the first drive with a non-empty serial is used. This depends on the order WMI
            // returns the drives.
            foreach (var obj in collection)
            {
                var serial = obj["SerialNumber"]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(serial))
                {
                    return serial;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WMI query for Win32_DiskDrive failed.");
        }
        return null;
    }
}
