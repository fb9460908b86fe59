/*
 * Asks the user for a .docx save path and reports the outcome as a PickResult. The WinForms dialog
 * type is found at runtime, configured through reflection and shown modally. Failures become an
 * error message rather than an exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Dratetra.OCR
{
    // 保存路径对话框。用反射构造 WinForms 的 SaveFileDialog。
    // 对话框必须在 STA 线程上运行，必要时另起一个 STA 线程。
    public static class SaveFilePicker
    {
        /// <summary>
        /// Each PickResult built here sets one of Path, Error or Cancelled, and callers check which
        /// one it is.
        /// </summary>
        public sealed class PickResult
        {
            public string Path { get; set; }
            public string Error { get; set; }
            public bool Cancelled { get; set; }
        }

        public static PickResult Pick(string suggestedPath)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                return PickOnCurrentThread(suggestedPath);

            // The worker writes these captured locals, and they are read only after Join returns.
            PickResult result = null;
            Exception failure = null;
            var staThread = new Thread(() =>
            {
                try
                {
                    result = PickOnCurrentThread(suggestedPath);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            staThread.SetApartmentState(ApartmentState.STA);
            // As a background thread it cannot keep the process alive on its own.
            staThread.IsBackground = true;
            staThread.Start();
            staThread.Join();
            if (failure != null)
                return new PickResult { Error = FriendlyError(failure) };
            // A missing result is reported as a cancel.
            return result ?? new PickResult { Cancelled = true };
        }

        static PickResult PickOnCurrentThread(string suggestedPath)
        {
            object dialog = null;
            try
            {
                var dialogType = ResolveDialogType();
                if (dialogType == null)
                    return new PickResult { Error = "无法打开保存窗口（缺少 Windows 窗体组件）。" };

                dialog = Activator.CreateInstance(dialogType);
                // SetProperty skips names the dialog type lacks or cannot write, so such a
                // property is left at its default.
                SetProperty(dialog, "Title", "保存 Word 文档");
                SetProperty(dialog, "Filter", "Word 文档|*.docx");
                SetProperty(dialog, "FilterIndex", 1);
                SetProperty(dialog, "DefaultExt", "docx");
                SetProperty(dialog, "AddExtension", true);
                SetProperty(dialog, "OverwritePrompt", true);
                SetProperty(dialog, "RestoreDirectory", true);

                if (!string.IsNullOrWhiteSpace(suggestedPath))
                {
                    // The suggestion is split: its file name goes to FileName and its resolved
                    // folder to InitialDirectory.
                    SetProperty(dialog, "FileName", Path.GetFileName(suggestedPath));
                    var dir = Path.GetDirectoryName(Path.GetFullPath(suggestedPath));
                    if (!string.IsNullOrEmpty(dir))
                        SetProperty(dialog, "InitialDirectory", dir);
                }

                var showDialog = dialogType.GetMethod("ShowDialog", Type.EmptyTypes);
                if (showDialog == null)
                    return new PickResult { Error = "无法打开保存窗口（窗体接口不兼容）。" };

                var dialogResult = showDialog.Invoke(dialog, null);
                // Anything other than OK, including a null result, counts as a cancel.
                if (dialogResult == null || Convert.ToInt32(dialogResult) != 1) // DialogResult.OK
                    return new PickResult { Cancelled = true };

                var fileProp = dialogType.GetProperty("FileName");
                var fileName = fileProp == null ? null : fileProp.GetValue(dialog, null) as string;
                if (string.IsNullOrWhiteSpace(fileName))
                    return new PickResult { Cancelled = true };

                return new PickResult { Path = fileName };
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps exceptions thrown inside the dialog, so the inner exception's
                // message is shown.
                return new PickResult { Error = FriendlyError(ex.InnerException ?? ex) };
            }
            catch (Exception ex)
            {
                return new PickResult { Error = FriendlyError(ex) };
            }
            finally
            {
                // Disposal errors are swallowed so cleanup never replaces the result being
                // returned.
                var disposable = dialog as IDisposable;
                if (disposable != null)
                {
                    try { disposable.Dispose(); } catch { }
                }
            }
        }

        static Type ResolveDialogType()
        {
            // Tries the assembly-qualified name, then already loaded assemblies, then loading
            // System.Windows.Forms by name. It returns null when all three fail.
            var type = Type.GetType("System.Windows.Forms.SaveFileDialog, System.Windows.Forms", false);
            if (type != null) return type;

            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!string.Equals(asm.GetName().Name, "System.Windows.Forms", StringComparison.OrdinalIgnoreCase))
                    continue;
                type = asm.GetType("System.Windows.Forms.SaveFileDialog", false);
                if (type != null) return type;
            }

            try
            {
                var asm = Assembly.Load("System.Windows.Forms");
                type = asm.GetType("System.Windows.Forms.SaveFileDialog", false);
                if (type != null) return type;
            }
            catch
            {
            }
            return null;
        }

        static void SetProperty(object target, string name, object value)
        {
            var prop = target.GetType().GetProperty(name);
            if (prop != null && prop.CanWrite)
                prop.SetValue(target, value, null);
        }

        static string FriendlyError(Exception ex)
        {
            // An empty or missing message becomes a fixed unknown-reason text behind the same
            // prefix.
            var detail = ex == null ? null : ex.Message;
            if (string.IsNullOrWhiteSpace(detail)) detail = "未知原因";
            return "打开保存窗口失败：" + detail;
        }
    }
}
