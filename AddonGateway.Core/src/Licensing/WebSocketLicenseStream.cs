/*
 * Keeps an outbound WebSocket to the licensing server open in the background, keyed by this
 * machine's HWID, and raises events for pushed activation tokens and suspension notices.
 * StartAsync runs StreamLoopAsync on a worker task under a linked cancellation source. The loop
 * connects, reassembles frames into whole text messages and passes each to HandleIncomingMessage,
 * and after any error or server close it waits 10 seconds before reconnecting. StopAsync cancels
 * that source, attempts a close handshake, and waits at most two seconds for the loop before
 * releasing the socket. Event handlers are invoked synchronously inside the receive loop, so a
 * slow handler delays the next receive.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AddonGateway.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace AddonGateway.Core.Licensing;

/// <summary>
/// Background client that opens a persistent, non-blocking outbound WebSocket back-channel to the
/// backend Licensing Server. Listens for license activation and suspension push events,
/// reconnecting automatically when the connection drops.
/// </summary>
public sealed class WebSocketLicenseStream : IAsyncDisposable, IDisposable
{
    private readonly LicensingConfig _config;
    private readonly HwidGenerator _hwidGenerator;
    private readonly ILogger<WebSocketLicenseStream> _logger;
    /// <summary>
    /// Replaced with a new instance on each connection attempt; IsConnected and StopAsync read
    /// whichever instance is current.
    /// </summary>
    private ClientWebSocket? _webSocket;
    private CancellationTokenSource? _cts;
    private Task? _streamLoopTask;

    /// <summary>
    /// Raised with the raw token string carried by a LICENSE_ACTIVATED message.
    /// </summary>
    public event Action<string>? OnTokenReceived;
    /// <summary>
    /// Raised with the server's reason text, or a fixed default reason when the message has none.
    /// </summary>
    public event Action<string>? OnSuspensionReceived;

    /// <summary>
    /// False before the first connect, after StopAsync, and while the loop is waiting to reconnect.
    /// </summary>
    public bool IsConnected => _webSocket?.State == WebSocketState.Open;

    public WebSocketLicenseStream(
        IOptions<LicensingConfig> licensingOptions,
        HwidGenerator hwidGenerator,
        ILogger<WebSocketLicenseStream> logger)
    {
        _config = licensingOptions.Value;
        _hwidGenerator = hwidGenerator;
        _logger = logger;
    }

    /// <summary>
    /// Starts the background daemon stream connection task.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // With no URL configured, no source or task is created, so a later StopAsync only disposes
        // a null socket.
        if (string.IsNullOrWhiteSpace(_config.WebSocketStreamUrl))
        {
            _logger.LogWarning("WebSocketStreamUrl is not configured; real-time push disabled.");
            return Task.CompletedTask;
        }

        // Linking to the caller's token lets either the caller or StopAsync end the loop; the
        // method returns before any connection is made.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _streamLoopTask = Task.Run(() => StreamLoopAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the background stream and closes WebSocket gracefully.
    /// </summary>
    public async Task StopAsync()
    {
        // Cancelling first makes the loop exit on its next check instead of reconnecting.
        _cts?.Cancel();

        if (_webSocket != null && _webSocket.State == WebSocketState.Open)
        {
            try
            {
                // CancellationToken.None is used because the linked token is already cancelled and
                // would abort the handshake.
                await _webSocket.CloseAsync(
                    WebSocketCloseStatus.NormalClosure,
                    "Client shutting down",
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Ignore close handshake exceptions during shutdown
            }
        }

        if (_streamLoopTask != null)
        {
            // If the loop has not finished within 2000 ms, shutdown continues anyway.
            await Task.WhenAny(_streamLoopTask, Task.Delay(2000)).ConfigureAwait(false);
        }

        _webSocket?.Dispose();
        _webSocket = null;
    }

    private async Task StreamLoopAsync(CancellationToken cancellationToken)
    {
        var currentHwid = _hwidGenerator.GetHwid();
        var streamUrl = $"{_config.WebSocketStreamUrl.TrimEnd('/')}?hwid={Uri.EscapeDataString(currentHwid)}";

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                _webSocket = new ClientWebSocket();
                
                _logger.LogInformation("Connecting outbound WebSocket license stream to {Url}...", streamUrl);

                await _webSocket.ConnectAsync(new Uri(streamUrl), cancellationToken).ConfigureAwait(false);

                _logger.LogInformation("WebSocket license stream connected successfully.");

                // The 8192-byte buffer is reused for every read; a longer message arrives in
                // several reads that are appended to ms until EndOfMessage.
                var buffer = new byte[8192];
                while (_webSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;

                    do
                    {
                        result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                        // A server-initiated close is acknowledged; the outer loop then waits 10
                        // seconds and reconnects.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await _webSocket.CloseAsync(
                                WebSocketCloseStatus.NormalClosure,
                                "Acknowledge close",
                                cancellationToken).ConfigureAwait(false);
                            break;
                        }

                        if (result.Count > 0)
                        {
                            ms.Write(buffer, 0, result.Count);
                        }
                    }
                    while (!result.EndOfMessage && !cancellationToken.IsCancellationRequested);

                    // The break inside the do-loop only leaves the frame loop; this one leaves the
                    // message loop.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    // Binary messages and empty text messages are dropped.
                    if (result.MessageType == WebSocketMessageType.Text && ms.Length > 0)
                    {
                        var incomingJson = Encoding.UTF8.GetString(ms.ToArray());
                        HandleIncomingMessage(incomingJson);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop without reconnecting, while other exceptions below
                // are logged at debug level and retried.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogDebug("WebSocket stream disconnected: {Message}. Reconnecting in 10s...", ex.Message);
            }

            // Wait before reconnecting
            try
            {
                // Cancellation during this delay also ends the loop at once.
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void HandleIncomingMessage(string json)
    {
        try
        {
            var message = JObject.Parse(json);
            var eventType = message["event"]?.ToString();

            // Event names match case-insensitively; missing or unknown events are ignored without
            // logging.
            if (string.Equals(eventType, "LICENSE_ACTIVATED", StringComparison.OrdinalIgnoreCase))
            {
                var token = message["token"]?.ToString();
                // An activation message without a non-empty token raises nothing.
                if (!string.IsNullOrEmpty(token))
                {
                    _logger.LogInformation("Received real-time license activation push event from server!");
                    OnTokenReceived?.Invoke(token);
                }
            }
            else if (string.Equals(eventType, "LICENSE_SUSPENDED", StringComparison.OrdinalIgnoreCase))
            {
                var reason = message["reason"]?.ToString() ?? "Lisensi dinonaktifkan (SUSPENDED) oleh Administrator.";
                _logger.LogWarning("Received real-time license SUSPEND push event from server: {Reason}", reason);
                OnSuspensionReceived?.Invoke(reason);
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON, and any exception thrown by an event handler, is logged here and
            // swallowed, so one bad message does not drop the connection.
            _logger.LogWarning(ex, "Failed to parse incoming WebSocket message: {Json}", json);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cts?.Dispose();
        // LicenseManager and the DI container both dispose this stream; a second stop must not
        // cancel the disposed source.
        _cts = null;
    }

    public void Dispose()
    {
        // Blocks the calling thread until StopAsync completes.
        StopAsync().GetAwaiter().GetResult();
        _cts?.Dispose();
        _cts = null;
    }
}
