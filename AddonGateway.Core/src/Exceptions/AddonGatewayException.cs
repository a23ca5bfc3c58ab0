using System;

namespace AddonGateway.Core.Exceptions;

/// <summary>
/// Base exception for all gateway-specific errors.
/// </summary>
public class AddonGatewayException : Exception
{
    /// <summary>
    /// Callers can catch this base type to handle every gateway-specific error in one place.
    /// </summary>
    public AddonGatewayException(string message) : base(message) { }
    public AddonGatewayException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Thrown when an RensaVo incoming command cannot be parsed or contains invalid parameters.
/// </summary>
public sealed class RensavoParseException : AddonGatewayException
{
    public string RawCommand { get; }
    /// <summary>
    /// The raw command is kept unchanged on the exception and is also part of the message, so its
    /// contents end up in logs.
    /// </summary>
    public RensavoParseException(string rawCommand, string message)
        : base($"Failed to parse RensaVo command '{rawCommand}': {message}")
    {
        RawCommand = rawCommand;
    }
}

/// <summary>
/// Thrown when a step in the Web Recipe execution fails or times out.
/// </summary>
public sealed class RecipeExecutionException : AddonGatewayException
{
    public string ProviderId { get; }
    public string StepName { get; }

    public RecipeExecutionException(string providerId, string stepName, string message)
        : base($"Recipe '{providerId}' step '{stepName}' failed: {message}")
    {
        ProviderId = providerId;
        StepName = stepName;
    }
}

/// <summary>
/// Thrown when license validation fails.
/// </summary>
public sealed class LicenseValidationException : AddonGatewayException
{
    public string? Hwid { get; }
    /// <summary>
    /// Hwid is optional so that failures which happen before the HWID is known can still throw this
    /// type.
    /// </summary>
    public LicenseValidationException(string message, string? hwid = null, Exception? innerException = null)
        : base($"License validation error: {message}", innerException)
    {
        Hwid = hwid;
    }
}

/// <summary>
/// Thrown when provider session/cookie state is invalid and could not be refreshed.
/// </summary>
public sealed class SessionExpiredException : AddonGatewayException
{
    public string ProviderId { get; }
    /// <summary>
    /// The default message is put after the provider id, for example "Session expired for provider
    /// 'X': Provider session has expired or is invalid."
    /// </summary>
    public SessionExpiredException(string providerId, string message = "Provider session has expired or is invalid.")
        : base($"Session expired for provider '{providerId}': {message}")
    {
        ProviderId = providerId;
    }
}
