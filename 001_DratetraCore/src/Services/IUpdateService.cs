/*
 * Checks for an update asynchronously, cancellable, and returns an UpdateCheckResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dratetra.Core.Services
{
    public interface IUpdateService
    {
        Task<UpdateCheckResult> CheckAsync(CancellationToken ct);
    }
}
