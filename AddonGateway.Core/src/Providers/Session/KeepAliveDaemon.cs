using AddonGateway.Core.Common;
using AddonGateway.Core.Configuration;
using AddonGateway.Core.Exceptions;
using AddonGateway.Core.Providers.Engine;
using AddonGateway.Core.Providers.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AddonGateway.Core.Providers.Session;

/// <summary>
/// Background daemon that periodically performs session keep-alive calls and balance refreshes
/// for registered provider recipes.
/// </summary>
public sealed class KeepAliveDaemon : IDisposable, IAsyncDisposable, IHostedService
{
    private readonly IProviderEngine _providerEngine;
    private readonly SessionStorage _sessionStorage;
    private readonly KeepAliveConfig _config;
    private readonly ILogger<KeepAliveDaemon> _logger;
    /// <summary>
    /// Case-insensitive ids; registering the same id again replaces the earlier recipe.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, WebRecipeConfig> _registeredRecipes = new(StringComparer.OrdinalIgnoreCase);
    
    private CancellationTokenSource? _cts;
    private Task? _daemonLoopTask;

    /// <summary>
    /// Raised when balance is successfully refreshed.
    /// Arguments: ProviderId, NewBalance.
    /// </summary>
    public event Action<string, string>? OnBalanceUpdated;

    /// <summary>
    /// Raised when session expiry is detected or token is invalidated.
    /// Arguments: ProviderId, Reason.
    /// </summary>
    public event Action<string, string>? OnSessionExpired;

    /// <summary>
    /// Returns whether the background daemon is currently active.
    /// </summary>
    public bool IsRunning => _daemonLoopTask is not null && !_daemonLoopTask.IsCompleted;

    /// <summary>
    /// Initializes a new instance of the <see cref="KeepAliveDaemon"/> class.
    /// </summary>
    public KeepAliveDaemon(
        IProviderEngine providerEngine,
        SessionStorage sessionStorage,
        IOptions<KeepAliveConfig> configOptions,
        ILogger<KeepAliveDaemon> logger)
    {
        _providerEngine = providerEngine;
        _sessionStorage = sessionStorage;
        _config = configOptions.Value;
        _logger = logger;
    }

    /// <summary>
    /// Registers a provider recipe to be monitored by the background keep-alive loop.
    /// </summary>
    /// <param name="recipe">The loaded web recipe configuration.</param>
    public void RegisterProvider(WebRecipeConfig recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        _registeredRecipes[recipe.ProviderId] = recipe;
        _logger.LogInformation("Registered provider '{ProviderId}' in KeepAliveDaemon", recipe.ProviderId);
    }

    /// <summary>
    /// Unregisters a provider from the background keep-alive loop.
    /// </summary>
    public void UnregisterProvider(string providerId)
    {
        if (_registeredRecipes.TryRemove(providerId, out _))
        {
            _logger.LogInformation("Unregistered provider '{ProviderId}' from KeepAliveDaemon", providerId);
        }
    }

    /// <summary>
    /// Starts the background keep-alive monitoring loop asynchronously.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (!_config.Enabled)
        {
            _logger.LogInformation("KeepAliveDaemon is disabled in configuration.");
            return Task.CompletedTask;
        }

        if (IsRunning)
        {
            return Task.CompletedTask;
        }

        // Linked to the caller's token, so cancelling that token also stops the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The loop runs on the thread pool, so StartAsync returns at once and the first ping
        // happens only after one full interval.
        _daemonLoopTask = Task.Run(() => RunDaemonLoopAsync(_cts.Token), _cts.Token);

        _logger.LogInformation("KeepAliveDaemon started. Interval: {Minutes} minutes", _config.IntervalMinutes);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the background keep-alive monitoring loop gracefully.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!IsRunning)
        {
            return;
        }

        _logger.LogInformation("Stopping KeepAliveDaemon...");
        // The token source is cancelled but not disposed here, so a later StartAsync makes a new
        // one and the old one is left undisposed.
        _cts?.Cancel();

        if (_daemonLoopTask != null)
        {
            // Waits at most two seconds; a ping still running after that keeps going in the
            // background after StopAsync returns.
            await Task.WhenAny(_daemonLoopTask, Task.Delay(2000, cancellationToken)).ConfigureAwait(false);
        }

        _logger.LogInformation("KeepAliveDaemon stopped.");
    }

    /// <summary>
    /// Triggers an immediate, one-time keep-alive check for all registered providers.
    /// </summary>
    public async Task TriggerCycleAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Triggering manual KeepAlive cycle for {Count} providers", _registeredRecipes.Count);

        // Providers are pinged one at a time, so one slow provider holds back the ones after it in
        // the cycle.
        foreach (var (providerId, recipe) in _registeredRecipes)
        {
            if (cancellationToken.IsCancellationRequested) break;

            await PingProviderAsync(recipe, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RunDaemonLoopAsync(CancellationToken cancellationToken)
    {
        // Intervals below one minute, including zero or negative values, are raised to one minute.
        var interval = TimeSpan.FromMinutes(Math.Max(1, _config.IntervalMinutes));

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
                await TriggerCycleAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the delay or a ping ends the loop; any other error is logged
                // and the loop goes on to the next interval.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred in KeepAliveDaemon background cycle");
            }
        }
    }

    private async Task PingProviderAsync(WebRecipeConfig recipe, CancellationToken cancellationToken)
    {
        try
        {
            // The cached session is used (forceReload is false); a missing session is skipped
            // without raising OnSessionExpired.
            var session = await _sessionStorage.LoadSessionAsync(recipe.ProviderId, forceReload: false, cancellationToken).ConfigureAwait(false);
            
            if (session is null || !session.HasCredentials)
            {
                _logger.LogDebug("Skipping KeepAlive for '{ProviderId}': No active session found", recipe.ProviderId);
                return;
            }

            _logger.LogDebug("Pinging KeepAlive for provider '{ProviderId}'", recipe.ProviderId);
            
            // Use GetBalanceAsync to verify session and refresh balance data simultaneously
            var balanceResult = await _providerEngine.GetBalanceAsync(recipe, session, cancellationToken).ConfigureAwait(false);

            if (balanceResult.IsSuccess)
            {
                _logger.LogInformation("KeepAlive ping successful for '{ProviderId}'. Current Balance: {Balance}", recipe.ProviderId, balanceResult.Value);
                // Handlers run on the daemon's thread; an exception thrown by one is caught below
                // and logged as a ping failure.
                OnBalanceUpdated?.Invoke(recipe.ProviderId, balanceResult.Value);
            }
            else
            {
                _logger.LogWarning("KeepAlive ping failed for '{ProviderId}': {Error}", recipe.ProviderId, balanceResult.Error);
                
                // Expiry is guessed from the error text; any message containing "401",
                // "unauthorized" or "expired" raises the event.
                if (balanceResult.Error.Contains("401", StringComparison.OrdinalIgnoreCase) || 
                    balanceResult.Error.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) ||
                    balanceResult.Error.Contains("expired", StringComparison.OrdinalIgnoreCase))
                {
                    OnSessionExpired?.Invoke(recipe.ProviderId, balanceResult.Error);
                }
            }
        }
        catch (SessionExpiredException ex)
        {
            _logger.LogWarning("Session expired detected in KeepAlive for '{ProviderId}': {Message}", recipe.ProviderId, ex.Message);
            OnSessionExpired?.Invoke(recipe.ProviderId, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected exception during KeepAlive ping for '{ProviderId}'", recipe.ProviderId);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cts?.Dispose();
    }

    public void Dispose()
    {
        // Blocks on the async stop, for up to about two seconds.
        StopAsync().GetAwaiter().GetResult();
        _cts?.Dispose();
    }
}
