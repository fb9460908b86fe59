/*
 * Applies page-setup and print requests to the shared _sheet worksheet, reports a module's outcome
 * to the user, and supplies a small text-prompt dialog with optional inline validation. The print
 * methods check their arguments first and throw DratetraException before any COM call, so bad
 * input never changes the sheet. COM failures are rewrapped with ComMessage. PrintCurrentSheet
 * also switches the application's DisplayAlerts off while printing and restores it afterwards.
 * SetPrintOptionsEx treats -1 as "leave unchanged" and collects a readable label for each change
 * into its result message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Modules;
using Excel = Microsoft.Office.Interop.Excel;

namespace SelneZo
{
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        /// <summary>
        /// All three arguments are checked before the page setup is touched, so one invalid value
        /// means nothing is changed. Only -1 or the listed codes pass: for example, pagesPerSheet 5
        /// or 0 throws.
        /// </summary>
        public FeatureResult SetPrintOptionsEx(int duplexMode, int pagesPerSheet, int orientation)
        {
            if (duplexMode != -1 && duplexMode != 0 && duplexMode != 1)
                throw new DratetraException("双面模式无效（0 单面，1 双面短边，-1 不改）。");
            if (pagesPerSheet != -1 && (pagesPerSheet < 1 || pagesPerSheet > 4))
                throw new DratetraException("每页版数需在 1~4 之间（-1 表示不改）。");
            if (orientation != -1 && orientation != 0 && orientation != 1)
                throw new DratetraException("纸张方向无效（0 纵向，1 横向，-1 不改）。");

            // When nothing is requested, the method returns success with an empty message and
            // never reads PageSetup.
            if (duplexMode == -1 && pagesPerSheet == -1 && orientation == -1)
                return FeatureResult.Ok("", 0, 0);

            // Labels are added in the order orientation, duplex, pages per sheet, and are joined
            // with "、" in the final message.
            var changed = new List<string>();
            try
            {
                var ps = _sheet.PageSetup;
                // Orientation 1 maps to landscape and 0 to portrait.
                if (orientation != -1)
                {
                    // XlPageOrientation: 1=纵向 2=横向
                    ps.Orientation = orientation == 1 ? Excel.XlPageOrientation.xlLandscape : Excel.XlPageOrientation.xlPortrait;
                    changed.Add(orientation == 1 ? "横向" : "纵向");
                }

                if (duplexMode != -1)
                {
                    // 属性名 Duplex：2 为双面，-4103 为单面
                    try
                    {
                        // Duplex is set through dynamic late binding. A host object without the
                        // property fails at run time and lands in the catch below instead of
                        // failing at compile time.
                        dynamic psd = ps;
                        psd.Duplex = duplexMode == 1 ? 2 : -4103; // xlDuplexOff
                        changed.Add(duplexMode == 1 ? "双面打印" : "单面打印");
                    }
                    catch (Exception dEx)
                    {
                        // 双面不支持时：要求双面则提示手动设置，要求单面则仅记录日志
                        if (duplexMode == 1)
                            throw new DratetraException("当前 WPS/Excel 版本不支持双面打印设置，请在打印对话框中手动选择双面。");
                        // When single-sided printing cannot be set, the failure is only logged. No
                        // label is added, and the method still reports success for the other
                        // options.
                        ThisAddIn.SafeLog("MODULE Duplex 关单面忽略失败：" + dEx.Message);
                    }
                }

                if (pagesPerSheet != -1)
                {
                    try
                    {
                        // PagesPerSheet is also late-bound. If it fails, the fallback sets Zoom
                        // instead: 1→100, 2→70, 3→55, 4→45.
                        dynamic psd = ps;
                        psd.PagesPerSheet = pagesPerSheet;
                        changed.Add("每页 " + pagesPerSheet + " 版");
                    }
                    catch (Exception pEx)
                    {
                        // 旧版本不支持 PagesPerSheet 时，用缩放近似（100%/70%/55%/45%）
                        ThisAddIn.SafeLog("MODULE PagesPerSheet 不受支持，回退 Zoom：" + pEx.Message);
                        ps.Zoom = pagesPerSheet == 1 ? 100 : (pagesPerSheet == 2 ? 70 : (pagesPerSheet == 3 ? 55 : 45));
                        // The message reads ps.Zoom back, so it reports the value the page setup
                        // returns after the assignment.
                        changed.Add("已按缩放 " + ps.Zoom + "% 模拟每页 " + pagesPerSheet + " 版");
                    }
                }

                return FeatureResult.Ok("已设置打印选项：" + string.Join("、", changed.ToArray()) + "。");
            }
            catch (COMException ex)
            {
                throw new DratetraException(ComMessage("设置打印选项失败", ex));
            }
        }

        public FeatureResult PrintCurrentSheet(int copies)
        {
            // The copy count must be 1 to 99. This is checked before the application object is
            // read.
            if (copies < 1 || copies > 99)
                throw new DratetraException("打印份数需在 1~99 之间。");
            var app = Globals.ThisAddIn.App;
            // The previous DisplayAlerts value is captured so the finally block can restore it
            // even if PrintOut throws. A failure while restoring is swallowed so it cannot hide
            // the original exception.
            bool previousAlerts = app.DisplayAlerts;
            try
            {
                // 打印期间关闭提示对话框，结束后恢复原设置。
                app.DisplayAlerts = false;
                _sheet.PrintOut(Copies: copies, Preview: false);
                // The copy count is also passed to the result as its numeric value.
                return FeatureResult.Ok("已发送打印任务：" + _sheet.Name + " × " + copies + " 份。", copies, 0);
            }
            catch (COMException ex)
            {
                throw new DratetraException(ComMessage("打印当前工作表失败", ex));
            }
            finally
            { try { app.DisplayAlerts = previousAlerts; } catch { } }
        }

        /// <summary>
        /// The message is logged before anything is shown, and the time spent showing it is
        /// measured. For the modal message box, that time includes how long the user keeps it open.
        /// </summary>
        public void ReportResult(string message, bool isError)
        {
            ThisAddIn.SafeLog("MODULE result isError=" + isError + " " + message);
            var receiptWatch = new System.Diagnostics.Stopwatch();
            receiptWatch.Start();
            ThisAddIn.SafeLog("RECEIPT show begin isError=" + isError);
            try
            {
                // On the error path, a message recognized as a version mismatch is replaced with
                // fixed upgrade text. Any other error text is shown unchanged.
                if (isError)
                {
                    // 错误提示保留为弹窗，保证每次操作都有明确结局。
                    MessageBox.Show(
                        ModuleFailureText.IsVersionMismatchMessage(message) ? "功能模块与当前客户端版本不匹配，请升级客户端或重新下载该模块。" : message,
                        "晴川工具站",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else
                {
                    // 成功：使用应用内回执窗体，替代系统「任务已完成」提示音/弹窗。
                    ReceiptDialog.Show(FeatureResult.Ok(message));
                }
            }
            finally
            {
                ThisAddIn.SafeLog("RECEIPT show end ms=" + receiptWatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// A modal single-line input dialog. The caller reads Input.Text after the dialog closes
        /// with DialogResult.OK.
        /// </summary>
        private sealed class PromptForm : Form
        {
            public PromptForm(string title, string prompt, string defaultValue)
                : this(title, prompt, defaultValue, null)
            {
            }

            /// <summary>validate 返回 null/空表示合法；否则为内联错误文案。</summary>
            public PromptForm(string title, string prompt, string defaultValue, Func<string, string> validate)
            {
                // hasError means a validator was supplied. It adds the error-label row and
                // switches the OK button to closing the dialog from code.
                bool hasError = validate != null;
                Text = "晴川工具 · " + title;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                MinimizeBox = false;
                MaximizeBox = false;
                ShowInTaskbar = false;
                // 测量标签所需高度，保证多行提示不溢出。
                int textHeight = TextRenderer.MeasureText(prompt ?? "", Font, new Size(352, int.MaxValue), TextFormatFlags.WordBreak).Height + 4;
                // PromptLayout.Compute derives the label height and the tops of the input, error
                // row and buttons from the measured text height.
                var m = PromptLayout.Compute(textHeight, hasError);

                ClientSize = new Size(384, m.ClientHeight);
                var label = new Label { Text = prompt, AutoSize = false };
                label.SetBounds(16, 16, 352, m.LabelHeight);
                Controls.Add(label);
                // 输入框必须按文本高度顺延（WinForms 单行 TextBox 固定约 24px 高，强行指定矮高度会把文字裁掉）
                Input = new TextBox { Text = defaultValue ?? "" };
                Input.SetBounds(16, m.InputTop, 352, 24);
                Controls.Add(Input);
                if (hasError)
                {
                    ErrorLabel = new Label { AutoSize = false, ForeColor = Color.Firebrick };
                    ErrorLabel.SetBounds(16, m.ErrorTop, 352, 20);
                    Controls.Add(ErrorLabel);
                }
                var ok = new Button { Text = "确定" };
                ok.SetBounds(212, m.ButtonTop, 75, 26);
                if (hasError)
                {
                    // 校验在窗体代码内完成：非法输入不触发 DialogResult 关闭，无需 WinForms 校验事件
                    ok.DialogResult = DialogResult.None;
                    ok.Click += (sender, args) =>
                    {
                        string err = validate(Input.Text);
                        if (string.IsNullOrEmpty(err))
                        {
                            DialogResult = DialogResult.OK;
                            Close();
                        }
                        else
                        {
                            // On invalid input, the error text is shown inline and the input is
                            // refocused with its text selected so the user can retype it.
                            ErrorLabel.Text = err;
                            Input.Focus();
                            Input.SelectAll();
                        }
                    };
                }
                else
                {
                    ok.DialogResult = DialogResult.OK;
                }
                Controls.Add(ok);
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
                cancel.SetBounds(293, m.ButtonTop, 75, 26);
                Controls.Add(cancel);
                // Enter triggers OK and Escape triggers Cancel, so pressing Enter also runs the
                // validator.
                AcceptButton = ok;
                CancelButton = cancel;
            }

            public TextBox Input { get; }

            /// <summary>
            /// This stays null when no validator was given, because only the validating path
            /// creates it.
            /// </summary>
            public Label ErrorLabel { get; private set; }
        }
    }
}
