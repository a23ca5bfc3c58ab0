/*
 * Serves a local HTTP endpoint that turns each incoming request into a transaction command and
 * writes back a plain-text reply. StartAsync opens an HttpListener on the configured prefix and
 * runs an accept loop on a background task. Each accepted request is handled on its own task, so a
 * slow transaction does not block new connections. Handling filters by IP when enabled, answers
 * health checks, extracts the command from the query or body and passes it to TransactionHandler,
 * which the orchestrator sets. StopAsync cancels the loop and closes the listener, and StartAsync
 * can then open a fresh one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AddonGateway.Core.Configuration;
using AddonGateway.Core.Server.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AddonGateway.Core.Server;

/// <summary>
/// Lightweight local HTTP server exposing HttpListener on the configured prefix.
/// Listens for RensaVo transaction commands.
/// </summary>
public sealed class LocalHttpListener : IAsyncDisposable, IDisposable
{
    private readonly ILogger<LocalHttpListener> _logger;
    private readonly ServerConfig _serverConfig;
    private readonly SecurityConfig _securityConfig;
    private readonly RensavoParser _parser;
    private readonly RensavoResponseFormatter _formatter;

    /// <summary>
    /// Replaced on every start and set to null on stop or on a failed start, so IsRunning reads
    /// false whenever no listener is open.
    /// </summary>
    private HttpListener? _httpListener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Kept so that StopAsync can wait for the accept loop to end.
    /// </summary>
    private Task? _listenerLoopTask;

    // Transaction processing handler to be wired by Orchestrator
    public Func<RensavoTransactionRequest, Task<RensavoTransactionResponse>>? TransactionHandler { get; set; }

    public bool IsRunning => _httpListener?.IsListening ?? false;
    /// <summary>
    /// Measures time since the last successful start; it pauses on StopAsync, restarts from zero on
    /// the next start and reads zero before the first start.
    /// </summary>
    public TimeSpan Uptime => _uptimeStopwatch.Elapsed;
    private readonly Stopwatch _uptimeStopwatch = new();

    public LocalHttpListener(
        IOptions<ServerConfig> serverOptions,
        IOptions<SecurityConfig> securityOptions,
        RensavoParser parser,
        RensavoResponseFormatter formatter,
        ILogger<LocalHttpListener> logger)
    {
        _serverConfig = serverOptions.Value;
        _securityConfig = securityOptions.Value;
        _parser = parser;
        _formatter = formatter;
        _logger = logger;
    }

    /// <summary>
    /// Starts the local HTTP listener and begins accepting requests.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second start while listening is ignored rather than opening another listener on the
        // same prefix.
        if (IsRunning)
        {
            _logger.LogWarning("LocalHttpListener is already running.");
            return Task.CompletedTask;
        }

        // Linked so that either the caller's token or StopAsync cancels the accept loop. The
        // previous run's source is disposed first, which releases its link to that caller's token.
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _httpListener = new HttpListener();

        // Prefixes.Add throws for a prefix HttpListener cannot accept, such as one that does not
        // end in '/'.
        var prefix = _serverConfig.GetListeningPrefix();
        _httpListener.Prefixes.Add(prefix);

        try
        {
            // Binding happens here, so a port already in use or a lack of rights to the prefix
            // fails at this call; the catch below then closes the listener and rethrows.
            _httpListener.Start();
            _uptimeStopwatch.Restart();
            _logger.LogInformation("LocalHttpListener started successfully on prefix: {Prefix}", prefix);

            // The loop runs on the thread pool so that StartAsync returns as soon as the listener
            // is open.
            _listenerLoopTask = Task.Run(() => AcceptRequestsLoopAsync(_cts.Token), _cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start LocalHttpListener on prefix {Prefix}", prefix);
            _httpListener.Close();
            _httpListener = null;
            _cts.Dispose();
            throw;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Gracefully stops the local HTTP listener.
    /// </summary>
    public async Task StopAsync()
    {
        // Stopping an idle instance does nothing, which also makes disposing after StopAsync
        // harmless.
        if (!IsRunning)
        {
            return;
        }

        _logger.LogInformation("Stopping LocalHttpListener...");
        try
        {
            // Cancelling first lets the loop treat the exception from its interrupted
            // GetContextAsync as a normal shutdown; Stop then unblocks that pending call.
            _cts?.Cancel();
            _httpListener?.Stop();

            // WhenAny waits at most 2 seconds and does not rethrow the loop's failure; requests
            // already handed to their own tasks are not waited for.
            if (_listenerLoopTask is not null)
            {
                // Allow graceful exit of loop, timeout at 2s
                await Task.WhenAny(_listenerLoopTask, Task.Delay(2000)).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occurred while stopping LocalHttpListener");
        }
        finally
        {
            // The finally runs even if stopping threw, so the listener is always closed and
            // cleared and IsRunning becomes false.
            _uptimeStopwatch.Stop();
            _httpListener?.Close();
            _httpListener = null;
            _logger.LogInformation("LocalHttpListener stopped.");
        }
    }

    private async Task AcceptRequestsLoopAsync(CancellationToken cancellationToken)
    {
        // Checking the listener as well means the loop also ends when the listener is stopped or
        // cleared without cancellation.
        while (!cancellationToken.IsCancellationRequested && _httpListener is not null && _httpListener.IsListening)
        {
            try
            {
                // Waits until a client connects; stopping or closing the listener makes this call
                // throw, which ends the loop through the catches below.
                var context = await _httpListener.GetContextAsync().ConfigureAwait(false);
                // Process request in background without blocking the loop
                _ = Task.Run(() => HandleContextAsync(context, cancellationToken), cancellationToken);
            }
            catch (HttpListenerException) when (cancellationToken.IsCancellationRequested)
            {
                // Normal shutdown cancellation
                break;
            }
            catch (ObjectDisposedException)
            {
                // Thrown when the listener was closed while waiting, and treated as shutdown.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the loop goes back to accepting.
                _logger.LogError(ex, "Exception in LocalHttpListener request acceptance loop");
            }
        }
    }

    /// <summary>
    /// Answers one request: each branch ends by writing a response through WriteResponseAsync,
    /// which also closes the connection.
    /// </summary>
    private async Task HandleContextAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        // RemoteEndPoint can be null, so the address falls back to "Unknown"; this text is also
        // the ClientIp given to the transaction handler.
        var clientIp = context.Request.RemoteEndPoint?.Address.ToString() ?? "Unknown";

        try
        {
            // 1. Validate Allowed Hosts / IP Filtering
            if (_securityConfig.EnableIpFilter && !IsClientAllowed(context.Request))
            {
                // The filter runs before the health endpoints, so a blocked client gets 403 even
                // for /health.
                _logger.LogWarning("Rejected connection from unauthorized client IP: {ClientIp}", clientIp);
                await WriteResponseAsync(context, 403, "text/plain", "FORBIDDEN: IP not authorized").ConfigureAwait(false);
                return;
            }

            // 2. Health check & API endpoints
            var path = context.Request.Url?.AbsolutePath.ToLowerInvariant() ?? "/";
            // The path is lowercased first, so /Health and /API/STATUS also match.
            if (path == "/health" || path == "/api/status")
            {
                // Uptime is cut to whole seconds, e.g. 125.9 seconds gives
                // {"status":"UP","uptimeSeconds":125}.
                var statusJson = $"{{\"status\":\"UP\",\"uptimeSeconds\":{(long)Uptime.TotalSeconds}}}";
                await WriteResponseAsync(context, 200, "application/json", statusJson).ConfigureAwait(false);
                return;
            }

            // 3. Extract RensaVo command parameter from GET query or POST body
            var commandString = await ExtractCommandAsync(context.Request).ConfigureAwait(false);

            // Whitespace-only commands count as empty and get HTTP 400 without reaching the
            // handler.
            if (string.IsNullOrWhiteSpace(commandString))
            {
                _logger.LogWarning("Received empty or missing command from {ClientIp}", clientIp);
                await WriteResponseAsync(context, 400, "text/plain", "ERROR: Empty command string").ConfigureAwait(false);
                return;
            }

            _logger.LogInformation("Received RensaVo Command from {ClientIp}: {RawCommand}", clientIp, commandString);

            // 4. Wire to transaction handler
            string replyText;
            // Whether the transaction succeeded or failed is carried only in the reply text; the
            // HTTP status is 200 either way.
            if (TransactionHandler is not null)
            {
                var reqModel = new RensavoTransactionRequest
                {
                    RawCommand = commandString,
                    ClientIp = clientIp,
                    ReceivedAt = DateTimeOffset.UtcNow
                };

                // Awaited on this request's own task, so the connection stays open until the whole
                // transaction has finished.
                var response = await TransactionHandler(reqModel).ConfigureAwait(false);
                replyText = response.FormattedReply;
            }
            else
            {
                // Placeholder response if orchestrator is not yet attached
                replyText = $"SUKSES Perintah '{commandString}' diterima (Handler not attached)";
            }

            stopwatch.Stop();
            _logger.LogInformation("Returning response to RensaVo ({ElapsedMs} ms): {ResponseText}", stopwatch.ElapsedMilliseconds, replyText);

            await WriteResponseAsync(context, 200, "text/plain; charset=utf-8", replyText).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Unexpected error processing RensaVo request from {ClientIp}", clientIp);
            // Exceptions thrown by the handler end here too, answered with HTTP 500 and a
            // formatted error carrying the exception message.
            var errorText = _formatter.FormatGenericError("UNKNOWN", ex.Message, "");
            await WriteResponseAsync(context, 500, "text/plain; charset=utf-8", errorText).ConfigureAwait(false);
        }
    }

    private bool IsClientAllowed(HttpListenerRequest request)
    {
        // Requests the platform reports as local are always allowed, whatever AllowedHosts holds.
        if (request.IsLocal)
        {
            return true;
        }

        var clientIp = request.RemoteEndPoint?.Address.ToString();
        if (string.IsNullOrEmpty(clientIp))
        {
            return false;
        }

        return _serverConfig.AllowedHosts.Any(allowed =>
            string.Equals(allowed, clientIp, StringComparison.OrdinalIgnoreCase) ||
            (string.Equals(allowed, "localhost", StringComparison.OrdinalIgnoreCase) && (clientIp == "127.0.0.1" || clientIp == "::1")));
    }

    private static async Task<string> ExtractCommandAsync(HttpListenerRequest request)
    {
        // Prioritize Query string parameters (GET)
        var query = request.Url?.Query;
        // A command found in the query wins over any request body.
        if (!string.IsNullOrEmpty(query))
        {
            var parsedQuery = System.Web.HttpUtility.ParseQueryString(query);
            // Common RensaVo Custom API query keys
            foreach (var key in new[] { "command", "cmd", "c", "text", "perintah", "data" })
            {
                // Keys are tried in the listed order and the first non-blank value wins, e.g.
                // ?cmd=A&command=B returns B because command is tried first.
                var val = parsedQuery[key];
                if (!string.IsNullOrWhiteSpace(val))
                {
                    return val.Trim();
                }
            }
            
            // Fallback: check raw query if not key-value form
            var raw = query.TrimStart('?');
            // A query with no '=' is taken whole as the command, e.g. ?S10.0812 returns S10.0812;
            // a query like ?x=1 with no known key falls through to the body.
            if (!raw.Contains('=') && !string.IsNullOrWhiteSpace(raw))
            {
                return System.Web.HttpUtility.UrlDecode(raw).Trim();
            }
        }

        // Check POST body
        if (request.HasEntityBody)
        {
            // Reads with the request's declared encoding, falling back to UTF-8.
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
            var body = await reader.ReadToEndAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(body))
            {
                // Only bodies that begin with command= or cmd= are parsed as form data; any other
                // body, and one whose field turns out blank, is returned whole after trimming.
                if (body.StartsWith("command=", StringComparison.OrdinalIgnoreCase) || body.StartsWith("cmd=", StringComparison.OrdinalIgnoreCase))
                {
                    var parsedBody = System.Web.HttpUtility.ParseQueryString(body);
                    var val = parsedBody["command"] ?? parsedBody["cmd"];
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        return val.Trim();
                    }
                }
                return body.Trim();
            }
        }

        // An empty string means no command was found; the caller answers it with HTTP 400.
        return string.Empty;
    }

    private static async Task WriteResponseAsync(
        HttpListenerContext context,
        int statusCode,
        string contentType,
        string content)
    {
        try
        {
            // Replies are always encoded as UTF-8, and the length is set before the body is
            // written so that the response carries a fixed Content-Length.
            var buffer = Encoding.UTF8.GetBytes(content);
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = buffer.Length;

            await context.Response.OutputStream.WriteAsync(buffer.AsMemory()).ConfigureAwait(false);
            await context.Response.OutputStream.FlushAsync().ConfigureAwait(false);
        }
        finally
        {
            // Closing in finally releases the connection even when writing fails, for example when
            // the client has already disconnected.
            context.Response.Close();
        }
    }

    /// <summary>
    /// Stops the listener before disposing the cancellation source, so the accept loop is cancelled
    /// before its source goes away.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cts?.Dispose();
    }

    public void Dispose()
    {
        // Blocks the calling thread for as long as StopAsync takes, including its wait of up to 2
        // seconds for the loop.
        StopAsync().GetAwaiter().GetResult();
        _cts?.Dispose();
    }
}
