/*
 * Shows the system open-file dialog for images and returns a PickResult holding a path, an error
 * message or a cancel flag. Pick first honours an environment-variable override. Otherwise it runs
 * the dialog directly when already on an STA thread, or on a dedicated STA background thread that
 * it waits for. The dialog type is found by reflection at run time, configured by property name,
 * shown and then disposed. Failures inside the dialog code become a readable error string rather
 * than an exception.
 */
using System;
using System.Reflection;
using System.Threading;
using Dratetra.Core.Common;

namespace Dratetra.OCR
{
    /// <summary>打开系统图片选择窗口（延迟反射 WinForms，隔离后台 MTA 线程）。</summary>
    public static class ImagePicker
    {
        /// <summary>
        /// When this holds a non-blank value, its value, trimmed of whitespace and surrounding
        /// quotes, is returned as the path without showing a dialog or checking that the file
        /// exists.
        /// </summary>
        private const string TestImageVariable = "DRATETRA_OCR_TEST_IMAGE";

        /// <summary>
        /// This is compared with the ShowDialog result converted to int; any other value counts as
        /// cancellation.
        /// </summary>
        private const int DialogResultOk = 1;

        /// <summary>打开图片选择窗口。返回所选绝对路径，或 <see cref="PickResult.Cancelled"/>。</summary>
        public static PickResult Pick()
        {
            string testImage = Environment.GetEnvironmentVariable(TestImageVariable);
            if (!string.IsNullOrWhiteSpace(testImage))
            {
                return new PickResult { Path = testImage.Trim().Trim('"') };
            }

            // The dialog needs a single-threaded apartment, so a caller already on one uses it
            // directly.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                return PickOnCurrentThread();
            }

            PickResult result = null;
            Exception failure = null;
            // The worker writes result and failure, and they are read only after Join has waited
            // for the worker to finish.
            var worker = new Thread(() =>
            {
                try
                {
                    result = PickOnCurrentThread();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            worker.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive on its own.
            worker.IsBackground = true;
            worker.Start();
            // Join blocks the caller until the dialog closes.
            worker.Join();

            if (failure != null)
            {
                return new PickResult { Error = FriendlyError(failure) };
            }

            // A worker that produced no result is reported as cancelled.
            return result ?? new PickResult { Cancelled = true };
        }

        private static PickResult PickOnCurrentThread()
        {
            object dialog = null;
            try
            {
                Type type = ResolveDialogType();
                if (type == null)
                {
                    return new PickResult { Error = "无法打开图片选择窗口（缺少 Windows 窗体组件）。" };
                }

                // dialog is assigned before it is configured, so the finally block disposes it
                // even if a later step throws.
                dialog = Activator.CreateInstance(type);
                SetProperty(dialog, "Title", "选择要识别的图片");
                SetProperty(dialog, "Filter", "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*");
                SetProperty(dialog, "FilterIndex", 1);
                SetProperty(dialog, "CheckFileExists", true);
                SetProperty(dialog, "Multiselect", false);
                SetProperty(dialog, "RestoreDirectory", true);

                MethodInfo show = type.GetMethod("ShowDialog", Type.EmptyTypes);
                if (show == null)
                {
                    return new PickResult { Error = "无法打开图片选择窗口（窗体接口不兼容）。" };
                }

                object outcome = show.Invoke(dialog, null);
                // A null result, any result other than OK, or a blank FileName below is reported
                // as cancellation, not as an error.
                if (outcome == null || Convert.ToInt32(outcome) != DialogResultOk)
                {
                    return new PickResult { Cancelled = true };
                }

                PropertyInfo fileNameProp = type.GetProperty("FileName");
                string path = fileNameProp == null ? null : fileNameProp.GetValue(dialog, null) as string;
                if (string.IsNullOrWhiteSpace(path))
                {
                    return new PickResult { Cancelled = true };
                }

                return new PickResult { Path = path };
            }
            catch (TargetInvocationException tex)
            {
                // Exceptions thrown by the dialog's own code arrive wrapped by reflection; the
                // inner exception carries the useful message.
                return new PickResult { Error = FriendlyError(tex.InnerException ?? tex) };
            }
            catch (Exception ex)
            {
                return new PickResult { Error = FriendlyError(ex) };
            }
            finally
            {
                if (dialog is IDisposable disposable)
                {
                    try
                    {
                        disposable.Dispose();
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }

        private static Type ResolveDialogType()
        {
            // Three lookups run in order: by assembly-qualified name, then among loaded assemblies
            // by simple name, then through an explicit Assembly.Load. Null is returned only when
            // all three fail.
            Type type = Type.GetType("System.Windows.Forms.OpenFileDialog, System.Windows.Forms", false);
            if (type != null)
            {
                return type;
            }

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!string.Equals(asm.GetName().Name, "System.Windows.Forms", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                type = asm.GetType("System.Windows.Forms.OpenFileDialog", false);
                if (type != null)
                {
                    return type;
                }
            }

            try
            {
                type = Assembly.Load("System.Windows.Forms").GetType("System.Windows.Forms.OpenFileDialog", false);
                if (type != null)
                {
                    return type;
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        private static void SetProperty(object target, string name, object value)
        {
            // Missing or read-only properties are skipped silently, so a dialog type that lacks
            // one of these settings still opens.
            PropertyInfo prop = target.GetType().GetProperty(name);
            if (prop != null && prop.CanWrite)
            {
                prop.SetValue(target, value, null);
            }
        }

        private static string FriendlyError(Exception ex)
        {
            // A null exception or a blank message falls back to a fixed "unknown reason" text.
            string message = ex == null ? null : ex.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = "未知原因";
            }

            return "打开图片选择窗口失败：" + message;
        }

        /// <summary>图片选择结果。</summary>
        public sealed class PickResult
        {
            /// <summary>
            /// Each PickResult built in this class sets only one of Path, Error or Cancelled.
            /// </summary>
            public string Path { get; set; }

            public string Error { get; set; }

            public bool Cancelled { get; set; }
        }
    }
}
