/*
 * Sends an array of text lines as one asynchronous, cancellable batch.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dratetra.Core.Services
{
    public interface ITransport
    {
        /// <summary>返回已接受的行数。</summary>
        Task<long> PostAsync(string[] lines, CancellationToken ct);
    }
}
