namespace AddonGateway.Core.Server.Models;

/// <summary>
/// Final gateway status code sent back to RensaVo.
/// </summary>
public enum RensavoTransactionStatus
{
    /// <summary>
    /// Transaction was successfully executed on site.
    /// </summary>
    Success = 0,

    /// <summary>
    /// Transaction failed during site execution.
    /// </summary>
    Failed = 1,

    /// <summary>
    /// Transaction execution is still in progress.
    /// </summary>
    Pending = 2,

    /// <summary>
    /// Incoming command is invalid (malformed, unknown parameters).
    /// </summary>
    Invalid = 3
}
