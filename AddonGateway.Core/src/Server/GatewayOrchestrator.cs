/*
 * Runs each command received by the local listener through a fixed pipeline: license check, recipe
 * matching, session lookup, provider execution and reply formatting. The constructor hands
 * ProcessRequestAsync to the listener, so requests reach this class only after it has been
 * constructed; StartAsync and StopAsync just start and stop that listener. Each failing stage
 * returns early with a failed response whose reply starts with "GAGAL". Every path that returns
 * raises OnTransactionCompleted once with the request, the response and the matched recipe, or
 * null when no recipe was matched yet.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using AddonGateway.Core.Configuration;
using AddonGateway.Core.Providers;
using AddonGateway.Core.Providers.Engine;
using AddonGateway.Core.Providers.Session;
using AddonGateway.Core.Server.Models;
using Microsoft.Extensions.Logging;

namespace AddonGateway.Core.Server;

public sealed class GatewayOrchestrator
{
    private readonly LocalHttpListener _listener;
    private readonly RensavoParser _parser;
    private readonly RensavoResponseFormatter _formatter;
    private readonly ProviderRecipeRegistry _recipeRegistry;
    private readonly IProviderEngine _providerEngine;
    private readonly SessionStorage _sessionStorage;
    private readonly Licensing.LicenseManager _licenseManager;
    private readonly ILogger<GatewayOrchestrator> _logger;

    /// <summary>
    /// Handlers run synchronously on the request's task before the reply is returned, so a slow
    /// handler delays the reply and a throwing one turns it into an HTTP 500 from the listener.
    /// </summary>
    public event Action<RensavoTransactionRequest, RensavoTransactionResponse, Providers.Models.WebRecipeConfig?>? OnTransactionCompleted;

    /// <summary>
    /// Besides storing its dependencies, the constructor replaces any TransactionHandler already
    /// set on the shared listener; until it runs, the listener answers with its placeholder reply.
    /// </summary>
    public GatewayOrchestrator(
        LocalHttpListener listener,
        RensavoParser parser,
        RensavoResponseFormatter formatter,
        ProviderRecipeRegistry recipeRegistry,
        IProviderEngine providerEngine,
        SessionStorage sessionStorage,
        Licensing.LicenseManager licenseManager,
        ILogger<GatewayOrchestrator> logger)
    {
        _listener = listener;
        _parser = parser;
        _formatter = formatter;
        _recipeRegistry = recipeRegistry;
        _providerEngine = providerEngine;
        _sessionStorage = sessionStorage;
        _licenseManager = licenseManager;
        _logger = logger;

        // Connect Local Listener's TransactionHandler to our orchestrator method
        _listener.TransactionHandler = ProcessRequestAsync;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting GatewayOrchestrator and local RensaVo listener...");
        await _listener.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task StopAsync()
    {
        _logger.LogInformation("Stopping GatewayOrchestrator...");
        await _listener.StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Master orchestration pipeline: processes a raw RensaVo command into a formatted reply.
    /// </summary>
    public async Task<RensavoTransactionResponse> ProcessRequestAsync(RensavoTransactionRequest initialRequest)
    {
        // Timed from entry, so ElapsedMilliseconds in every response covers the license check,
        // matching, session load and provider call, but not the reply formatting at the end.
        var sw = Stopwatch.StartNew();
        var rawCommand = initialRequest.RawCommand;

        // 1. Check License Status
        if (!_licenseManager.CurrentStatus.IsActive)
        {
            sw.Stop();
            // The license is checked before any parsing, so an inactive license rejects even
            // commands no recipe would match; its status message is used as both the reply and the
            // error text.
            var errorMsg = $"GAGAL Lisensi Addon Tidak Aktif ({_licenseManager.CurrentStatus.Message})";
            _logger.LogWarning("Transaction rejected due to inactive license: {Message}", _licenseManager.CurrentStatus.Message);
            var failedResponse = RensavoTransactionResponse.CreateFailed(initialRequest.TransactionId, errorMsg, errorMsg, sw.ElapsedMilliseconds);
            OnTransactionCompleted?.Invoke(initialRequest, failedResponse, null);
            return failedResponse;
        }

        // 2. Match Command against Active Provider Recipes
        var (recipe, parsedRequest) = _recipeRegistry.MatchCommand(rawCommand, _parser, initialRequest.ClientIp);
        // MatchCommand receives the shared parser and the client IP; both results must be present,
        // and until a match exists the original request and its TransactionId are what get
        // reported.
        if (recipe is null || parsedRequest is null)
        {
            sw.Stop();
            var unknownMsg = $"GAGAL Format perintah '{rawCommand}' tidak dikenali oleh resep aktif manapun.";
            _logger.LogWarning("Command did not match any active provider recipes: {RawCommand}", rawCommand);
            var failedResponse = RensavoTransactionResponse.CreateFailed(initialRequest.TransactionId, unknownMsg, unknownMsg, sw.ElapsedMilliseconds);
            OnTransactionCompleted?.Invoke(initialRequest, failedResponse, null);
            return failedResponse;
        }

        // 3. Auto-Fetch Session State from persistence storage
        var sessionState = await _sessionStorage.LoadSessionAsync(recipe.ProviderId).ConfigureAwait(false);
        // Sessions are looked up by the recipe's ProviderId; a stored session without credentials
        // is treated the same as a missing one, and from here on the parsed request and recipe are
        // reported.
        if (sessionState is null || !sessionState.HasCredentials)
        {
            sw.Stop();
            var missingSessionMsg = $"GAGAL Sesi provider '{recipe.ProviderName}' belum login. Silakan buka jendela Login WebView2.";
            _logger.LogWarning("Provider '{ProviderId}' has no active session", recipe.ProviderId);
            var failedResponse = RensavoTransactionResponse.CreateFailed(parsedRequest.TransactionId, missingSessionMsg, missingSessionMsg, sw.ElapsedMilliseconds);
            OnTransactionCompleted?.Invoke(parsedRequest, failedResponse, recipe);
            return failedResponse;
        }

        // 4. Execute Web Provider Transaction
        var result = await _providerEngine.ExecuteTransactionAsync(recipe, parsedRequest, sessionState).ConfigureAwait(false);
        
        // If ExecuteTransactionAsync throws, execution never reaches this point: the exception
        // leaves this method without raising OnTransactionCompleted.
        sw.Stop();

        // 5. Format final RensaVo response string using recipe rules or defaults
        RensavoTransactionResponse finalResponse;
        if (result.IsSuccess)
        {
            // The recipe's SuccessReply template is filled from the parsed request and the data
            // extracted by the provider; serial number, balance and price are also carried
            // separately in the response.
            var formattedReply = _formatter.Format(recipe.RensavoMapping.SuccessReply, parsedRequest, result.ExtractedData);
            finalResponse = RensavoTransactionResponse.CreateSuccess(
                parsedRequest.TransactionId,
                formattedReply,
                result.SerialNumber,
                result.RemainingBalance,
                result.Price,
                sw.ElapsedMilliseconds
            );
        }
        else
        {
            var formattedReply = _formatter.Format(recipe.RensavoMapping.FailedReply, parsedRequest, result.ExtractedData);
            // A failed-reply template that formats to blank text is replaced by a default, e.g.
            // CommandType "S10", Nominal 10, Destination "0812" and RefId "R1" give "GAGAL S10 10
            // ke 0812, Ket: <error message> R#R1".
            if (string.IsNullOrWhiteSpace(formattedReply))
            {
                formattedReply = $"GAGAL {parsedRequest.CommandType} {parsedRequest.Nominal} ke {parsedRequest.Destination}, Ket: {result.ErrorMessage} R#{parsedRequest.RefId}";
            }
            finalResponse = RensavoTransactionResponse.CreateFailed(
                parsedRequest.TransactionId,
                formattedReply,
                result.ErrorMessage,
                sw.ElapsedMilliseconds
            );
        }

        // Raised only after the response is built, so handlers see the final reply and elapsed
        // time.
        OnTransactionCompleted?.Invoke(parsedRequest, finalResponse, recipe);
        return finalResponse;
    }
}
