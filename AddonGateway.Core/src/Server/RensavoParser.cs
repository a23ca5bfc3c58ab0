using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using AddonGateway.Core.Common;
using AddonGateway.Core.Server.Models;
using Microsoft.Extensions.Logging;

namespace AddonGateway.Core.Server;

/// <summary>
/// Regex-based parser for RensaVo input strings.
/// Converts raw RensaVo commands (e.g. "DGPLN PLN 200000 idpel RE12345678") into structured <see cref="RensavoTransactionRequest"/> DTOs
/// by evaluating the configured patterns. Caches compiled <see cref="Regex"/> instances so repeated patterns are not recompiled.
/// </summary>
public sealed class RensavoParser
{
    private readonly ILogger<RensavoParser> _logger;
    /// <summary>
    /// Keyed by the exact pattern text with ordinal comparison, so patterns differing only in case
    /// or whitespace compile and cache separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, Regex> _regexCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Initializes a new instance of the <see cref="RensavoParser"/> class with telemetry logging.
    /// </summary>
    /// <param name="logger">Logger instance for tracking parsing outcomes.</param>
    public RensavoParser(ILogger<RensavoParser> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Parses the raw RensaVo command string using the specified regex pattern template.
    /// Populates the standard properties (CommandType, Destination, Nominal, RefId, Method)
    /// and stores all named capture groups in the <see cref="RensavoTransactionRequest.Parameters"/> dictionary.
    /// </summary>
    /// <param name="rawCommand">The raw incoming command string from RensaVo (e.g. "DGPLN PLN 200000 idpel RE12345678").</param>
    /// <param name="pattern">The business provider's regex pattern with named capture groups.</param>
    /// <param name="clientIp">The IP address of the connecting client or RensaVo server instance.</param>
    /// <returns>A Result containing the populated <see cref="RensavoTransactionRequest"/> on success, or a structured failure message.</returns>
    public Result<RensavoTransactionRequest> Parse(string rawCommand, string pattern, string clientIp = "127.0.0.1")
    {
        if (string.IsNullOrWhiteSpace(rawCommand))
        {
            return Result<RensavoTransactionRequest>.Failure("Raw command string cannot be null or empty.");
        }

        if (string.IsNullOrWhiteSpace(pattern))
        {
            return Result<RensavoTransactionRequest>.Failure("Regex pattern cannot be null or empty.");
        }

        // Compiled once per distinct pattern and reused afterwards; the cache is never trimmed, so
        // every distinct pattern stays in memory.
        var regex = GetOrAddRegex(pattern);
        // Matching runs on the trimmed command, so leading or trailing spaces never have to be
        // allowed for in a pattern.
        var match = regex.Match(rawCommand.Trim());

        if (!match.Success)
        {
            // A miss is logged as a warning on every call, so ParseFirstMatching and MatchCommand
            // emit one warning for each pattern tried before the one that matches.
            _logger.LogWarning("Command '{RawCommand}' does not match pattern '{Pattern}'", rawCommand, pattern);
            return Result<RensavoTransactionRequest>.Failure($"Command does not match expected pattern: {pattern}");
        }

        var request = new RensavoTransactionRequest
        {
            RawCommand = rawCommand.Trim(),
            ClientIp = clientIp,
            ReceivedAt = DateTimeOffset.UtcNow
        };

        // Populate all named capture groups into dynamic parameters dictionary
        foreach (string groupName in regex.GetGroupNames())
        {
            // Group "0" is the whole match; skipping it keeps Parameters limited to the pattern's
            // named groups.
            if (groupName == "0") continue; // Skip the whole match group

            Group group = match.Groups[groupName];
            // Groups that did not take part in the match are left out, so optional groups never
            // add an empty entry.
            if (group.Success)
            {
                // Parameters ignores case, so groups named "Tujuan" and "tujuan" fall on the same
                // key and the later one wins.
                request.Parameters[groupName] = group.Value;
            }
        }

        // Map common canonical fields from parameters into strongly typed DTO properties
        PopulateStandardFields(request);

        _logger.LogDebug("Successfully parsed RensaVo command '{RawCommand}' -> Destination: {Destination}, Nominal: {Nominal}, RefId: {RefId}", 
            rawCommand, request.Destination, request.Nominal, request.RefId);

        return Result<RensavoTransactionRequest>.Success(request);
    }

    /// <summary>
    /// Matches an incoming command string against a collection of registered provider patterns,
    /// returning the first successful match.
    /// </summary>
    /// <param name="rawCommand">The raw incoming RensaVo command string.</param>
    /// <param name="patterns">Collection of candidate regex patterns to evaluate in order.</param>
    /// <param name="clientIp">The IP address of the client.</param>
    /// <returns>A Result containing the populated <see cref="RensavoTransactionRequest"/> of the first matching pattern.</returns>
    public Result<RensavoTransactionRequest> ParseFirstMatching(string rawCommand, IEnumerable<string> patterns, string clientIp = "127.0.0.1")
    {
        if (string.IsNullOrWhiteSpace(rawCommand))
        {
            return Result<RensavoTransactionRequest>.Failure("Raw command string cannot be null or empty.");
        }

        // Patterns are tried in enumeration order and the first success wins, so a broad pattern
        // placed early hides narrower ones behind it.
        foreach (var pattern in patterns)
        {
            var result = Parse(rawCommand, pattern, clientIp);
            if (result.IsSuccess)
            {
                return result;
            }
        }

        // Parse failures of each pattern are dropped; only this summary message reaches the
        // caller.
        return Result<RensavoTransactionRequest>.Failure($"Raw command '{rawCommand}' did not match any of the registered provider patterns.");
    }

    private Regex GetOrAddRegex(string pattern)
    {
        // IgnoreCase applies to every pattern, and Singleline lets "." cross newlines; the
        // two-second timeout makes a runaway pattern throw RegexMatchTimeoutException instead of
        // hanging the caller.
        return _regexCache.GetOrAdd(pattern, p => new Regex(
            p,
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline,
            matchTimeout: TimeSpan.FromSeconds(2)));
    }

    /// <summary>
    /// Synonym groups are read in a fixed priority; only the first one present is used, even when
    /// it is blank.
    /// </summary>
    private static void PopulateStandardFields(RensavoTransactionRequest request)
    {
        // 1. CommandType / Action
        if (request.Parameters.TryGetValue("command", out var cmdVal))
        {
            request.CommandType = cmdVal;
        }
        else
        {
            // Extract first token before '.' as command type if not explicitly named 'command'
            var dotIndex = request.RawCommand.IndexOf('.');
            // With no "command" group the text before the first dot becomes the upper-cased type,
            // e.g. "DGMS.SET.X" gives "DGMS"; a command with no dot, or one starting with a dot,
            // is kept whole and keeps its case.
            request.CommandType = dotIndex > 0 ? request.RawCommand[..dotIndex].ToUpperInvariant() : request.RawCommand;
        }

        // 2. Nominal / Denom / Amount
        string? nomVal = null;
        // Picks nominal, then denom, then amount; if the chosen value is not a whole number the
        // later groups are not tried and Nominal stays 0.
        if (request.Parameters.TryGetValue("nominal", out nomVal) || 
            request.Parameters.TryGetValue("denom", out nomVal) || 
            request.Parameters.TryGetValue("amount", out nomVal))
        {
            // Only plain integers parse, so "200.000" or "200,000" leaves Nominal at 0 without any
            // error.
            if (long.TryParse(nomVal, out long nominal))
            {
                request.Nominal = nominal;
            }
        }

        // 3. Destination / Tujuan / Idpel / MSISDN / HP
        if (request.Parameters.TryGetValue("tujuan", out var tujuanVal))
        {
            request.Destination = tujuanVal;
        }
        else if (request.Parameters.TryGetValue("idpel", out var idpelVal))
        {
            request.Destination = idpelVal;
        }
        else if (request.Parameters.TryGetValue("msisdn", out var msisdnVal))
        {
            request.Destination = msisdnVal;
        }
        else if (request.Parameters.TryGetValue("hp", out var hpVal))
        {
            request.Destination = hpVal;
        }

        // 4. RefId / Ref_id
        if (request.Parameters.TryGetValue("refid", out var refVal))
        {
            request.RefId = refVal;
        }
        else if (request.Parameters.TryGetValue("ref_id", out var refUnderscore))
        {
            request.RefId = refUnderscore;
        }

        // 5. Method / Metode / Channel
        if (request.Parameters.TryGetValue("metode", out var metVal))
        {
            request.Method = metVal;
        }
        else if (request.Parameters.TryGetValue("channel", out var chanVal))
        {
            request.Method = chanVal;
        }
    }
}
