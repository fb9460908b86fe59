/*
 * Adapts pdf patch downloads to IUpdateHttp. It fetches the whole package into memory and returns
 * whatever SignedDownload.VerifyPdfPackage gives back, so the orchestrator never sees the raw
 * download.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Dratetra.Core.Services;

namespace WelneZo
{
    /// <summary>
    /// pdf 引擎补丁的签名下载适配器：先拉字节再验签（SignedDownload.VerifyPdfPackage），
    /// UpdateOrchestrator 只见 IUpdateHttp.GetAsync。HttpClient 超时 120s。
    /// </summary>
    internal sealed class PdfSignedDownload : IUpdateHttp
    {
        public async Task<byte[]> GetAsync(string url)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            {
                var bytes = await http.GetByteArrayAsync(url).ConfigureAwait(false);
                return SignedDownload.VerifyPdfPackage(bytes);
            }
        }
    }
}
