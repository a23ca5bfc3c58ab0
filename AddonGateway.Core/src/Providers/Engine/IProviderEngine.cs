using AddonGateway.Core.Common;
using AddonGateway.Core.Providers.Models;
using AddonGateway.Core.Providers.Session;
using AddonGateway.Core.Server.Models;
using System.Threading;
using System.Threading.Tasks;

namespace AddonGateway.Core.Providers.Engine;

/// <summary>
/// Orchestrates dynamic web execution using remote configurations and cookie sessions.
/// </summary>
public interface IProviderEngine
{
    /// <summary>
    /// Executes a configured transaction asynchronously on the designated provider web site.
    /// </summary>
    Task<TransactionResult> ExecuteTransactionAsync(
        WebRecipeConfig recipe,
        RensavoTransactionRequest request,
        SessionState session,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes a configured account balance check asynchronously on the designated provider web site.
    /// </summary>
    Task<Result<string>> GetBalanceAsync(
        WebRecipeConfig recipe,
        SessionState session,
        CancellationToken cancellationToken = default);
}
