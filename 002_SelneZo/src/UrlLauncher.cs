/*
 * Opens a URL through the shell, falls back to launching xdg-open, and logs each outcome,
 * returning whether either launch succeeded.
 */
using System;
using System.Diagnostics;

namespace SelneZo
{
    /// <summary>用默认浏览器打开网址；没有系统外壳关联时（Linux）改用 xdg-open。</summary>
    internal static class UrlLauncher
    {
        public static bool Open(string url, string source)
        {
            // Null, empty or whitespace URLs are refused without trying to launch anything.
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                ThisAddIn.SafeLog("URL open source=" + source + " url=" + url);
                return true;
            }
            catch (Exception shellEx)
            {
                try
                {
                    // Quotes inside the URL become %22, so the whole URL stays one quoted argument
                    // to xdg-open.
                    Process.Start(new ProcessStartInfo("xdg-open", "\"" + url.Replace("\"", "%22") + "\"") { UseShellExecute = false });
                    ThisAddIn.SafeLog("URL open (xdg-open) source=" + source + " url=" + url);
                    return true;
                }
                catch (Exception ex)
                {
                    // Logs both exception types, the shell one first, with only the second
                    // exception's message.
                    ThisAddIn.SafeLog("URL open FAIL source=" + source + " url=" + url + " | " + shellEx.GetType().Name + " / " + ex.GetType().Name + ": " + ex.Message);
                    return false;
                }
            }
        }
    }
}
