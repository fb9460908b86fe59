/*
 * Carries the outcome of one cloud recognition call. On success it holds the plan, usage and
 * status; on failure it holds a user-facing message, an error code and whether the failure is
 * terminal. RawJson holds the reply text when one was received.
 */
using Dratetra.Core.Ocr;

namespace Dratetra.Core.Services
{
    /// <summary>云端识别结果。Ok=false 时 Error 为用户可读文案，ErrorCode 为错误码。</summary>
    public sealed class CloudOcrResult
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Among failures, CloudOcrClient sets this false only for client-side timeouts and
        /// connection errors. Success results also leave it false.
        /// </summary>
        public bool Terminal { get; set; }
        public string RequestId { get; set; } = "";
        public string Status { get; set; } = "";
        public OcrDocPlan Plan { get; set; } = new OcrDocPlan();
        public OcrUsage Usage { get; set; } = new OcrUsage();
        public string Error { get; set; } = "";
        public string ErrorCode { get; set; } = "";
        public string RawJson { get; set; } = "";
    }
}
