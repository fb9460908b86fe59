/*
 * Registers a fingerprint asynchronously, cancellable by token, and returns a string result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dratetra.Core.Services
{
    public interface IRegisterChannel
    {
        Task<string> RegisterAsync(string fingerprint, CancellationToken ct);
    }
}
