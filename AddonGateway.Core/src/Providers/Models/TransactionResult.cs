using AddonGateway.Core.Server.Models;

namespace AddonGateway.Core.Providers.Models;

/// <summary>
/// Result of executing a provider transaction pipeline.
/// </summary>
public sealed class TransactionResult
{
    /// <summary>
    /// Final lifecycle status of the transaction (Success, Failed, InProgress, Pending).
    /// </summary>
    public RensavoTransactionStatus Status { get; init; } = RensavoTransactionStatus.Failed;

    /// <summary>
    /// Whether the transaction succeeded.
    /// </summary>
    public bool IsSuccess => Status == RensavoTransactionStatus.Success;

    /// <summary>
    /// Extracted serial number or voucher code from the provider response.
    /// </summary>
    public string SerialNumber { get; init; } = string.Empty;

    /// <summary>
    /// Provider balance after transaction completion.
    /// </summary>
    public string RemainingBalance { get; init; } = string.Empty;

    /// <summary>
    /// Extracted error message if the transaction failed.
    /// </summary>
    public string ErrorMessage { get; init; } = string.Empty;

    /// <summary>
    /// Execution cost or deduction price returned by the provider.
    /// </summary>
    public decimal Price { get; init; }

    /// <summary>
    /// Time taken in milliseconds to execute the entire pipeline.
    /// </summary>
    public long ExecutionTimeMs { get; init; }

    /// <summary>
    /// Raw JSON body returned by the provider.
    /// </summary>
    public string? RawResponseJson { get; init; }

    /// <summary>
    /// All extracted response mappings.
    /// </summary>
    public Dictionary<string, string> ExtractedData { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Factory for successful transactions.
    /// </summary>
    public static TransactionResult Success(
        string serialNumber,
        string remainingBalance = "",
        decimal price = 0m,
        long executionTimeMs = 0,
        Dictionary<string, string>? extractedData = null,
        string? rawResponseJson = null)
    {
        // Success leaves ErrorMessage empty; the extracted data falls back to a fresh
        // case-insensitive dictionary.
        return new TransactionResult
        {
            Status = RensavoTransactionStatus.Success,
            SerialNumber = serialNumber,
            RemainingBalance = remainingBalance,
            Price = price,
            ExecutionTimeMs = executionTimeMs,
            ExtractedData = extractedData ?? new(StringComparer.OrdinalIgnoreCase),
            RawResponseJson = rawResponseJson
        };
    }

    /// <summary>
    /// Factory for failed transactions.
    /// </summary>
    public static TransactionResult Failure(
        string errorMessage,
        long executionTimeMs = 0,
        Dictionary<string, string>? extractedData = null,
        string? rawResponseJson = null)
    {
        // Failure leaves SerialNumber, balance and Price at their empty or zero defaults.
        return new TransactionResult
        {
            Status = RensavoTransactionStatus.Failed,
            ErrorMessage = errorMessage,
            ExecutionTimeMs = executionTimeMs,
            ExtractedData = extractedData ?? new(StringComparer.OrdinalIgnoreCase),
            RawResponseJson = rawResponseJson
        };
    }

    /// <summary>
    /// Factory for asynchronous pending/in-progress transactions.
    /// </summary>
    public static TransactionResult Pending(
        string transactionRef = "",
        long executionTimeMs = 0,
        Dictionary<string, string>? extractedData = null)
    {
        // The pending reference is stored in SerialNumber, so for Pending results that field holds
        // a transaction reference, not a voucher code.
        return new TransactionResult
        {
            Status = RensavoTransactionStatus.Pending,
            SerialNumber = transactionRef,
            ExecutionTimeMs = executionTimeMs,
            ExtractedData = extractedData ?? new(StringComparer.OrdinalIgnoreCase)
        };
    }
}
