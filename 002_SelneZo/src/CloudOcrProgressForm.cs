/*
 * Runs one cloud recognition request in a small modal window and always leaves a CloudOcrResult in
 * Result. When the window is shown, it starts the request through CloudOcrClient and writes
 * progress text into the status label. The Cancel button, Esc and any user close attempt all
 * cancel a shared CancellationTokenSource rather than closing the window. Failures and
 * cancellations are turned into results instead of exceptions. Once the call ends, the window
 * closes itself with DialogResult.OK, so callers must check Result.Ok.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>
    /// 云端识别进度窗口。
    /// 显示后立即开始识别，完成、取消或失败后以 DialogResult.OK 关闭。
    /// </summary>
    internal sealed class CloudOcrProgressForm : Form
    {
        private readonly string _imagePath;
        private readonly string _mode;
        private readonly string _output;
        private readonly string _token;
        private readonly string _resumeRequestId;
        private readonly string _requestId;
        private readonly Label _statusLabel;
        private readonly ProgressBar _progressBar;
        private readonly Button _cancelButton;
        /// <summary>
        /// Null until RunAsync runs, which is why CancelRunning uses ?. on it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set only in RunAsync's finally block; OnFormClosing lets a close go through only after
        /// this is true.
        /// </summary>
        private bool _finished;

        public CloudOcrProgressForm(string imagePath, string mode, string output, string token, string resumeRequestId = null, string requestId = null)
        {
            _imagePath = imagePath ?? "";
            _mode = mode ?? "";
            _output = output ?? "";
            _token = token ?? "";
            _resumeRequestId = resumeRequestId ?? "";
            _requestId = requestId ?? "";

            Text = "无忧办公 · 云端智能识别";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(340, 132);

            _statusLabel = new Label();
            _statusLabel.Text = "云端智能识别中…";
            _statusLabel.AutoSize = false;
            _statusLabel.SetBounds(16, 18, 308, 20);
            Controls.Add(_statusLabel);

            _progressBar = new ProgressBar();
            _progressBar.Style = ProgressBarStyle.Marquee;
            _progressBar.MarqueeAnimationSpeed = 30;
            _progressBar.SetBounds(16, 50, 308, 18);
            Controls.Add(_progressBar);

            _cancelButton = new Button();
            _cancelButton.Text = "取消";
            _cancelButton.SetBounds(244, 86, 80, 28);
            _cancelButton.Click += delegate { CancelRunning(); };
            Controls.Add(_cancelButton);
            // Makes Esc click this button, so Esc cancels the request instead of closing the
            // window.
            CancelButton = _cancelButton;
        }

        /// <summary>识别结果。取消时 Ok=false 且 Error 含“取消”。</summary>
        public CloudOcrResult Result { get; private set; }

        /// <summary>
        /// async void is acceptable here because RunAsync catches every exception itself.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await RunAsync();
        }

        private async System.Threading.Tasks.Task RunAsync()
        {
            _cts = new CancellationTokenSource();
            // Progress<T> captures the UI synchronization context when it is created here, so the
            // callback runs on the UI thread; the IsDisposed check skips updates that arrive after
            // the window is gone.
            var progress = new Progress<string>(delegate(string text)
            {
                if (!IsDisposed && !string.IsNullOrEmpty(text)) _statusLabel.Text = text;
            });
            try
            {
                using (var client = new CloudOcrClient())
                {
                    Result = await client.AnalyzeAsync(_imagePath, _mode, _output, _token, progress, _cts.Token, _resumeRequestId, _requestId);
                }
            }
            catch (CloudOcrCanceledException cancel)
            {
                // Keeps the request id carried by the cancel exception, unlike the plain
                // OperationCanceledException case below.
                Result = new CloudOcrResult
                {
                    Ok = false,
                    RequestId = cancel.RequestId ?? "",
                    Status = "processing",
                    Error = "已取消云端识别。",
                    ErrorCode = "cancelled",
                    Terminal = false
                };
            }
            catch (OperationCanceledException)
            {
                Result = new CloudOcrResult { Ok = false, Status = "processing", Error = "已取消云端识别。", ErrorCode = "cancelled", Terminal = false };
            }
            catch (Exception ex)
            {
                // Logs only the exception type name; the user sees a generic network message
                // instead.
                ThisAddIn.SafeLog("CLOUD OCR failed: " + ex.GetType().Name);
                Result = new CloudOcrResult { Ok = false, Status = "", Error = "云端识别失败，请检查网络后重试。", ErrorCode = "network_error", Terminal = false };
            }
            finally
            {
                // Must be set before Close(), because a programmatic Close() also reports
                // CloseReason.UserClosing, and OnFormClosing would otherwise cancel this close and
                // start a cancellation.
                _finished = true;
                _cancelButton.Enabled = false;
                try
                {
                    // OK is returned on every path; whether recognition succeeded is known only
                    // from Result.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Only requests cancellation; the window stays open until RunAsync's finally block closes
        /// it. Disabling the button prevents repeated requests.
        /// </summary>
        private void CancelRunning()
        {
            _cancelButton.Enabled = false;
            _statusLabel.Text = "正在取消…";
            try { _cts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 识别未结束时用户关闭窗口（UserClosing）按取消处理，窗口保持打开直到识别结束。
            if (!_finished && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                CancelRunning();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
