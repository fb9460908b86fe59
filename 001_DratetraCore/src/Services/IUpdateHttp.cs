/*
 * A minimal HTTP abstraction that fetches a URL's content asynchronously as a byte array.
 */
using System.Threading.Tasks;

namespace Dratetra.Core.Services
{
    public interface IUpdateHttp
    {
        Task<byte[]> GetAsync(string url);
    }
}
