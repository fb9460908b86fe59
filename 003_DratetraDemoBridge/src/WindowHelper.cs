/*
 * Tries to maximize a presentation window and bring it to the front. It first sets the COM
 * WindowState property on the application object and on its ActiveWindow. It then falls back to
 * Win32 calls, up to 15 times at 200 ms intervals. Each attempt looks for a visible top-level
 * window of class "PP12FrameClass" owned by a process whose name starts with "wps" or "wpp". The
 * window is maximized with ShowWindow, and the result is confirmed with IsZoomed. Exceptions from
 * the COM and native steps are caught and logged, not passed to the caller.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Dratetra.DemoBridge;

/// <summary>
/// 演示窗口全屏展示。WPS 进放映不会自动切前台/全屏，
/// 通过 COM 设置 WindowState=3 未必立即生效，窗口可能仍保持默认尺寸。
/// 这里补做一次：按类名找演示窗口，保险地 ShowWindow(SW_MAXIMIZE)。
/// </summary>
internal static class WindowHelper
{
    /// <summary>
    /// The same value is sent to the COM WindowState property and to ShowWindow, where 3 is
    /// SW_SHOWMAXIMIZED.
    /// </summary>
    private const int SwShowMaximized = 3;
    /// <summary>
    /// In the worst case the method waits about 15 × 200 ms = 3 s, because it sleeps even after the
    /// last failed attempt.
    /// </summary>
    private const int Attempts = 15;
    private const int RetryDelayMs = 200;

    public static void MaximizePresentation(object? app)
    {
        // The log reports only the application-level COM result. An ActiveWindow failure appears
        // only through its own log line.
        bool viaCom = TrySetWindowState(app, "Application");
        try
        {
            TrySetWindowState(OfficeCom.Get(app, "ActiveWindow"), "ActiveWindow");
        }
        catch (Exception e)
        {
            Log.Write("[window] 读取 ActiveWindow 失败：" + e.GetBaseException().Message);
        }
        Log.Write("[window] COM WindowState 设置结果 app=" + viaCom);

        // The loop returns at the first attempt where the window is confirmed maximized. If no
        // window is found, or an attempt throws, it sleeps and tries again.
        for (int attempt = 1; attempt <= Attempts; attempt++)
        {
            try
            {
                nint hWnd = FindPresentationFrame();
                if (hWnd != System.IntPtr.Zero)
                {
                    // wasMax is kept so the log shows whether ShowWindow was actually needed.
                    bool wasMax = IsZoomed(hWnd);
                    if (!wasMax)
                    {
                        ShowWindow(hWnd, SwShowMaximized);
                    }
                    // The window state is checked again with IsZoomed, because ShowWindow's return
                    // value reports earlier visibility, not whether the maximize worked.
                    if (IsZoomed(hWnd))
                    {
                        BringWindowToTop(hWnd);
                        SetForegroundWindow(hWnd);
                        Log.Write("[window] 演示窗口已最大化 attempt=" + attempt + " hwnd=0x"
                                  + ((long)hWnd).ToString("X") + " 原已最大化=" + wasMax);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("[window] 最大化失败（第 " + attempt + " 次）：" + e.GetBaseException().Message);
            }
            Thread.Sleep(RetryDelayMs);
        }
        Log.Write("[window] 演示窗口最大化未确认成功（重试 " + Attempts + " 次），窗口可能保持默认尺寸");
    }

    private static bool TrySetWindowState(object? target, string label)
    {
        try
        {
            OfficeCom.Set(target, "WindowState", SwShowMaximized);
            return true;
        }
        catch (Exception e)
        {
            Log.Write("[window] " + label + ".WindowState=3 失败：" + e.GetBaseException().Message);
            return false;
        }
    }

    /// <summary>
    /// The foreground window is checked first. Otherwise every top-level window is ranked:
    /// non-minimized (2) beats minimized (1). Because the comparison is strict, the first window
    /// found at the best rank wins. The method returns zero when nothing matches.
    /// </summary>
    private static nint FindPresentationFrame()
    {
        nint fg = GetForegroundWindow();
        if (IsPresentationFrame(fg))
        {
            return fg;
        }

        nint best = System.IntPtr.Zero;
        int bestRank = -1;
        // The callback always returns true, so enumeration covers every top-level window.
        EnumWindows((hWnd, _) =>
        {
            if (!IsPresentationFrame(hWnd))
            {
                return true;
            }
            int rank = IsIconic(hWnd) ? 1 : 2;
            if (rank > bestRank)
            {
                bestRank = rank;
                best = hWnd;
            }
            return true;
        }, System.IntPtr.Zero);
        return best;
    }

    private static bool IsPresentationFrame(nint hWnd)
    {
        if (hWnd == System.IntPtr.Zero || !IsWindowVisible(hWnd))
        {
            return false;
        }
        var buf = new StringBuilder(256);
        // GetClassName returns 0 on failure. The class name must match exactly and
        // case-sensitively.
        if (GetClassName(hWnd, buf, buf.Capacity) <= 0 || buf.ToString() != "PP12FrameClass")
        {
            return false;
        }
        GetWindowThreadProcessId(hWnd, out uint pid);
        return IsWpsProcess(pid);
    }

    /// <summary>
    /// The name prefix is compared case-insensitively. If the process cannot be read, for example
    /// because it has already exited, the result is false.
    /// </summary>
    private static bool IsWpsProcess(uint pid)
    {
        try
        {
            string name = Process.GetProcessById((int)pid).ProcessName;
            return name.StartsWith("wps", System.StringComparison.OrdinalIgnoreCase)
                   || name.StartsWith("wpp", System.StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder text, int max);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
}
