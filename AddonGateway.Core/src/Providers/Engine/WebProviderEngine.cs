/*
 * Runs a provider recipe, a set of named HTTP pipeline steps, either to carry out a transaction or
 * to read an account balance. ExecuteTransactionAsync builds a case-insensitive string context
 * from the request and session. It then runs an optional "inquiry" step, a required "purchase"
 * step and an optional "get_balance" step, in that order, through ExecuteStepAsync. Each step's
 * extracted response mappings are merged both into the context, so later step templates can use
 * them, and into extractedData, which goes back with the result. GetBalanceAsync runs only the
 * get_balance step. Each call builds and disposes its own HttpClient via CreateClient, seeded with
 * the session's cookies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using AddonGateway.Core.Common;
using AddonGateway.Core.Providers.Models;
using AddonGateway.Core.Providers.Session;

namespace AddonGateway.Core.Providers.Engine;

/// <summary>
/// The central engine that executes target physical provider recipes. Resolves file-based templates,
/// executes the inquiry and purchase pipelines via HttpClient, handles cookie and auth session headers,
/// and parses the provider JSON responses to find critical elements such as SN, Balance, and Price.
/// </summary>
public sealed class WebProviderEngine : IProviderEngine
{
    /// <summary>
    /// Renders step paths, headers and JSON payloads against the context dictionary.
    /// </summary>
    private readonly TemplateEngine _templateEngine;
    /// <summary>
    /// Pulls mapped fields and error messages out of provider response bodies.
    /// </summary>
    private readonly ResponseEvaluator _responseEvaluator;
    private readonly ILogger<WebProviderEngine> _logger;

    // Optional factory to create client using custom cookies (e.g. cookieContainer = sessionState.ToCookieContainer())
    private readonly Func<CookieContainer, HttpClient>? _customClientFactory;

    public WebProviderEngine(
        TemplateEngine templateEngine,
        ResponseEvaluator responseEvaluator,
        ILogger<WebProviderEngine> logger,
        Func<CookieContainer, HttpClient>? customClientFactory = null)
    {
        _templateEngine = templateEngine;
        _responseEvaluator = responseEvaluator;
        _logger = logger;
        _customClientFactory = customClientFactory;
    }

    /// <inheritdoc />
    public async Task<TransactionResult> ExecuteTransactionAsync(
        WebRecipeConfig recipe,
        Server.Models.RensavoTransactionRequest request,
        SessionState session,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        // Build template rendering context
        var context = BuildInitialContext(request, session);

        // Extracted dynamic fields (e.g. inquiry.price, inquiry.sign, purchase.sn)
        var extractedData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // One client serves every step of this transaction, so with the default handler any
        // cookies set by an inquiry response are sent again on purchase.
        using var httpClient = CreateClient(recipe, session);

        try
        {
            // Step 1: Execute Inquiry Step
            if (recipe.Pipeline.TryGetValue("inquiry", out var inquiryStep))
            {
                _logger.LogInformation("Executing [inquiry] pipeline step for provider {ProviderId}", recipe.ProviderId);
                // Success here is the HTTP status alone; the body comes back even on a non-2xx
                // status, so an error message can be extracted from it.
                var (isSuccess, statusCode, responseJson) = await ExecuteStepAsync(httpClient, recipe, inquiryStep, context, "inquiry", cancellationToken).ConfigureAwait(false);

                if (!isSuccess)
                {
                    var errorMsg = _responseEvaluator.ExtractErrorMessage(responseJson, $"Inquiry failed with HTTP {statusCode}");
                    _logger.LogWarning("Inquiry step failed for {Destination}: {ErrorMessage}", request.Destination, errorMsg);
                    return TransactionResult.Failure(errorMsg, stopwatch.ElapsedMilliseconds, extractedData, responseJson);
                }

                // Parse inquiry response mappings
                var inquiryMappings = _responseEvaluator.ExtractMappings(responseJson, inquiryStep.ResponseMapping, "inquiry");
                // Merging into context lets the purchase templates reference values the inquiry
                // returned.
                MergeContext(context, inquiryMappings);
                MergeContext(extractedData, inquiryMappings);
            }

            // Step 2: Execute Purchase Step
            if (!recipe.Pipeline.TryGetValue("purchase", out var purchaseStep))
            {
                // Purchase is mandatory; this failure carries no extracted data, even if inquiry
                // already ran.
                return TransactionResult.Failure("Recipe does not define a 'purchase' pipeline step.", stopwatch.ElapsedMilliseconds);
            }

            _logger.LogInformation("Executing [purchase] pipeline step for provider {ProviderId} -> Destination: {Destination}", recipe.ProviderId, request.Destination);
            var (purchaseSuccess, purchaseStatusCode, purchaseJson) = await ExecuteStepAsync(httpClient, recipe, purchaseStep, context, "purchase", cancellationToken).ConfigureAwait(false);

            // Parse purchase response mappings (SN, status types)
            var purchaseMappings = _responseEvaluator.ExtractMappings(purchaseJson, purchaseStep.ResponseMapping, "purchase");
            MergeContext(context, purchaseMappings);
            MergeContext(extractedData, purchaseMappings);

            // Each lookup takes the first non-blank candidate in order and yields an empty string
            // when none match.
            var sn = GetValueOrFallback(extractedData, "purchase.sn", "sn", "data.serial_number", "transaction_id");
            // Upper-casing makes the status check below case-insensitive, so "gagal" is treated as
            // "GAGAL".
            var txStatus = GetValueOrFallback(extractedData, "purchase.status", "status", "order_status").ToUpperInvariant();
            var txMessage = GetValueOrFallback(extractedData, "purchase.error_msg", "error_msg", "message");

            // Only these four statuses count as a business failure; any other status, including an
            // empty one, passes.
            bool isBusinessFailure = txStatus == "FAILED" || txStatus == "GAGAL" || txStatus == "ERROR" || txStatus == "REJECTED";

            // Fails on a non-2xx purchase, a failure status, or a missing SN paired with a
            // message. For example, HTTP 200 with no SN and the message "Insufficient balance" is
            // a failure, while HTTP 200 with neither SN nor message succeeds with an empty SN.
            if (!purchaseSuccess || isBusinessFailure || (string.IsNullOrEmpty(sn) && !string.IsNullOrEmpty(txMessage)))
            {
                // A mapped message wins; otherwise the evaluator reads the body, using the
                // HTTP-status text as its fallback.
                var errorMsg = !string.IsNullOrEmpty(txMessage)
                    ? txMessage
                    : _responseEvaluator.ExtractErrorMessage(purchaseJson, $"Purchase failed with HTTP {purchaseStatusCode}");

                _logger.LogWarning("Purchase step failed for {Destination}: {Error}", request.Destination, errorMsg);
                return TransactionResult.Failure(errorMsg, stopwatch.ElapsedMilliseconds, extractedData, purchaseJson);
            }

            // Step 3: Optionally query remaining balance
            var remainingBalance = string.Empty;
            if (recipe.Pipeline.TryGetValue("get_balance", out var balanceStep))
            {
                // Catching here keeps a balance problem from turning a completed purchase into a
                // failure. Cancellation during this query is also caught, so the purchase still
                // reports success.
                try
                {
                    var (balSuccess, _, balJson) = await ExecuteStepAsync(httpClient, recipe, balanceStep, context, "get_balance", cancellationToken).ConfigureAwait(false);
                    // A non-2xx balance response is ignored and the balance stays empty.
                    if (balSuccess)
                    {
                        var balMappings = _responseEvaluator.ExtractMappings(balJson, balanceStep.ResponseMapping, "get_balance");
                        MergeContext(context, balMappings);
                        MergeContext(extractedData, balMappings);
                        // The lookup searches all extracted data, so a plain "balance" key from an
                        // earlier step can be used when get_balance.balance is absent.
                        remainingBalance = GetValueOrFallback(extractedData, "get_balance.balance", "balance");
                    }
                }
                catch (Exception balEx)
                {
                    _logger.LogWarning(balEx, "Failed to query remaining balance after purchase");
                }
            }

            // Parse price if present
            var priceRaw = GetValueOrFallback(extractedData, "inquiry.price", "price");
            // Parses with the current culture; when the price is missing or unparseable, price
            // stays 0, so an empty string gives 0 and "15000" gives 15000.
            decimal.TryParse(priceRaw, out var price);

            stopwatch.Stop();
            _logger.LogInformation("Successfully completed transaction for {Destination} in {ElapsedMs} ms. SN: {SerialNumber}",
                request.Destination, stopwatch.ElapsedMilliseconds, sn);

            return TransactionResult.Success(sn, remainingBalance, price, stopwatch.ElapsedMilliseconds, extractedData, purchaseJson);
        }
        catch (OperationCanceledException)
        {
            // HttpClient timeouts surface as cancellation too, so a request that runs past the
            // client's timeout lands here.
            stopwatch.Stop();
            _logger.LogWarning("Transaction execution timed out or was canceled for RefId {RefId}", request.RefId);
            return TransactionResult.Failure("Transaction request timed out", stopwatch.ElapsedMilliseconds, extractedData);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Unexpected error executing recipe pipeline for {ProviderId}", recipe.ProviderId);
            // The exception message goes into the failure text; the full exception is logged.
            return TransactionResult.Failure($"Execution error: {ex.Message}", stopwatch.ElapsedMilliseconds, extractedData);
        }
    }

    /// <inheritdoc />
    public async Task<Result<string>> GetBalanceAsync(WebRecipeConfig recipe, SessionState session, CancellationToken cancellationToken = default)
    {
        // The step is checked before any client is created.
        if (!recipe.Pipeline.TryGetValue("get_balance", out var balanceStep))
        {
            return Result<string>.Failure($"Provider '{recipe.ProviderId}' does not define a 'get_balance' step.");
        }

        using var httpClient = CreateClient(recipe, session);
        // Only auth_token is provided here, unlike the transaction path, which adds request
        // parameters and the access_token and jwt_token aliases.
        var context = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrEmpty(session.AuthToken))
        {
            context["auth_token"] = session.AuthToken;
        }

        try
        {
            var (isSuccess, statusCode, responseJson) = await ExecuteStepAsync(httpClient, recipe, balanceStep, context, "get_balance", cancellationToken).ConfigureAwait(false);

            if (!isSuccess)
            {
                var errorMsg = _responseEvaluator.ExtractErrorMessage(responseJson, $"HTTP {statusCode}");
                return Result<string>.Failure($"GetBalance failed: {errorMsg}");
            }

            var mappings = _responseEvaluator.ExtractMappings(responseJson, balanceStep.ResponseMapping, "get_balance");
            // Looks only at this response's mappings, since no earlier step has run.
            var balance = GetValueOrFallback(mappings, "get_balance.balance", "balance");

            // A 2xx response without a usable balance field is still a failure.
            if (string.IsNullOrEmpty(balance))
            {
                return Result<string>.Failure("Balance field could not be found in response JSON.");
            }

            return Result<string>.Success(balance);
        }
        catch (Exception ex)
        {
            // Cancellation is caught here as well and is returned as a failure carrying the
            // exception message.
            _logger.LogError(ex, "Error executing GetBalance for provider {ProviderId}", recipe.ProviderId);
            return Result<string>.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Constructs and dispatches a single HTTP request step.
    /// </summary>
    private async Task<(bool IsSuccess, int StatusCode, string ResponseJson)> ExecuteStepAsync(
        HttpClient client,
        WebRecipeConfig recipe,
        PipelineStep step,
        Dictionary<string, string> context,
        string stepName,
        CancellationToken cancellationToken)
    {
        // 1. Render path
        var relativePath = _templateEngine.RenderString(step.Path.TrimStart('/'), context);
        // The base URL gets exactly one trailing slash and the path loses its leading slash, so a
        // base ending in /v1 with the step path /topup resolves to .../v1/topup. Without the
        // slash, v1 would be replaced, and a leading slash on the path would jump to the host
        // root.
        var targetUri = new Uri(new Uri(recipe.BaseUrl.TrimEnd('/') + "/"), relativePath);

        // 2. Build request message
        using var requestMessage = new HttpRequestMessage(new HttpMethod(step.Method.ToUpperInvariant()), targetUri);

        // Headers from recipe and step
        var mergedHeaders = new Dictionary<string, string>(recipe.DefaultHeaders, StringComparer.OrdinalIgnoreCase);
        if (step.Headers != null)
        {
            foreach (var kvp in step.Headers)
            {
                // Step headers override recipe defaults of the same name, matched
                // case-insensitively.
                mergedHeaders[kvp.Key] = kvp.Value;
            }
        }

        var renderedHeaders = _templateEngine.RenderHeaders(mergedHeaders, context);
        foreach (var header in renderedHeaders)
        {
            // Content-Type is a content header, not a request header; for JSON bodies it comes
            // from the StringContent below, so a recipe's Content-Type value is not applied.
            if (!header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                // A header that cannot be added is dropped rather than throwing.
                requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        // Payload content
        if (step.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) || step.Method.Equals("PUT", StringComparison.OrdinalIgnoreCase))
        {
            // Only POST and PUT carry a body; a GET step's payload template is ignored, and a POST
            // without a template sends no content.
            if (step.PayloadTemplate != null)
            {
                // The JSON is sent compact, and a null render becomes "{}".
                var payloadBody = _templateEngine.RenderJson(step.PayloadTemplate, context)?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";
                requestMessage.Content = new StringContent(payloadBody, Encoding.UTF8, "application/json");
            }
        }

        // 3. Dispatch HTTP Request
        using var httpResponse = await client.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false);
        var responseBody = await httpResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // IsSuccessStatusCode is true only for status codes 200 through 299.
        return (httpResponse.IsSuccessStatusCode, (int)httpResponse.StatusCode, responseBody);
    }

    /// <summary>
    /// Creates an HttpClient instance equipped with correct cookies and headers.
    /// </summary>
    private HttpClient CreateClient(WebRecipeConfig recipe, SessionState session)
    {
        // The session's cookies are scoped to the recipe's base URL.
        var cookieContainer = session.ToCookieContainer(recipe.BaseUrl);

        if (_customClientFactory != null)
        {
            // Callers dispose the returned client after each call, so the factory's client should
            // not be one shared elsewhere.
            return _customClientFactory(cookieContainer);
        }

        var handler = new HttpClientHandler
        {
            CookieContainer = cookieContainer,
            UseCookies = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        // Every request through this client has 30 seconds; disposing the client also disposes
        // this handler.
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Compiles initial context dictionary from request + session.
    /// </summary>
    private static Dictionary<string, string> BuildInitialContext(Server.Models.RensavoTransactionRequest request, SessionState session)
    {
        // Request parameters go in first, so the fixed keys below override any parameter with the
        // same name in any letter case.
        var context = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Add custom parameters (cust_id, pass, secret_key, etc.)
        foreach (var param in request.Parameters)
        {
            context[param.Key] = param.Value;
        }

        // The nominal is formatted with the current culture.
        context["nominal"] = request.Nominal.ToString();
        // The destination is exposed under two names so recipes can use either.
        context["tujuan"] = request.Destination;
        context["idpel"] = request.Destination;
        context["refid"] = request.RefId;
        context["metode"] = request.Method;

        if (!string.IsNullOrEmpty(session.AuthToken))
        {
            // The same token is offered under three names to match differing recipe conventions.
            context["auth_token"] = session.AuthToken;
            context["access_token"] = session.AuthToken;
            context["jwt_token"] = session.AuthToken;
        }

        return context;
    }

    /// <summary>
    /// Safely merges source dictionary into target, overwriting keys.
    /// </summary>
    private static void MergeContext(Dictionary<string, string> target, Dictionary<string, string> source)
    {
        foreach (var kvp in source)
        {
            // On a duplicate key, the source value replaces the target's.
            target[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// Returns the first matching value out of candidate keys.
    /// </summary>
    private static string GetValueOrFallback(Dictionary<string, string> dict, params string[] candidateKeys)
    {
        foreach (var key in candidateKeys)
        {
            // A whitespace-only value is skipped, so a blank purchase.sn falls through to sn.
            if (dict.TryGetValue(key, out var val) && !string.IsNullOrWhiteSpace(val))
            {
                return val;
            }
        }
        // Never returns null, so callers can compare or upper-case the result directly.
        return string.Empty;
    }
}
