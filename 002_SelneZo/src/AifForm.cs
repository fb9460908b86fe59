/*
 * Hosts the AI assistant page in a borderless, topmost WebView2 window that an 80 ms timer keeps
 * pinned just inside the right edge of the host application's window, vertically centred. The form
 * switches between an expanded state that shows the web view and a collapsed state where a
 * circular-clipped IconTab fills the window; ReDock checks which child is visible to pick the
 * target bounds. Messages posted by the page arrive in HandleMessage and are routed to the chat
 * session, the perception and ledger services or MallFormV2 actions. Replies go back to the page
 * as script through RunOnUi, so they run on the UI thread, and ShowExpanded reuses the static
 * _open while it is still alive.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Dratetra.Core.Services;

namespace SelneZo
{
    // AI 助手常驻窗口：置顶、无外框、可拖边缩放，贴宿主右缘内侧并跟随宿主；
    // 可折叠为圆形图标，点击图标展开恢复。
    public sealed class AifForm : Form
    {
        /// <summary>
        /// Fills the client area in the expanded state and is hidden while collapsed so the icon
        /// takes over.
        /// </summary>
        private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
        // AI 对话会话（历史存 ai-history.json）；关窗时通知会话。
        private AiChatSession _chat;
        /// <summary>
        /// Circular icon shown only in the collapsed state; clicking it goes through ShowExpanded,
        /// which re-expands this same live instance.
        /// </summary>
        private readonly IconTab _icon = new IconTab();
        /// <summary>
        /// WinForms timer, so ticks run on the UI thread; each tick calls ReDock to follow the host
        /// when it moves or resizes. Expand and Collapse both start it, and FormClosed stops it.
        /// </summary>
        private readonly System.Windows.Forms.Timer _follow = new System.Windows.Forms.Timer { Interval = 80 };

        // 展开时的记忆尺寸（可拖动边框改变）；折叠后展开恢复到此尺寸。
        private int _prefW = 400, _prefH = 600;

        /// <summary>
        /// Positions are left manual here because Expand and ReDock set the bounds later; WebView2
        /// set-up waits for Load, which fires on the first Show.
        /// </summary>
        private AifForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(320, 360);
            BackColor = ColorTranslator.FromHtml("#0B4A2C");

            _icon.Click += (s, e) => ShowExpanded();
            _icon.Visible = false;

            Controls.Add(_web);
            // Both children are docked Fill, so visibility alone decides which one is seen.
            Controls.Add(_icon);

            _follow.Tick += (s, e) => ReDock();
            FormClosed += (s, e) => { _follow.Stop(); };
            // Load fires once per instance, so InitAsync runs once; its errors are caught inside
            // InitAsync, not here.
            Load += async (s, e) => await InitAsync();
        }

        // AI 按钮入口：有窗则展开并焦点；否则新建窗口。
        public static void ShowExpanded()
        {
            // A disposed form cannot be shown again, so a new instance replaces it.
            if (_open != null && !_open.IsDisposed) { _open.Expand(); _open.Activate(); return; }
            _open = new AifForm();
            _open.Show();
            // Show raises Load and starts InitAsync; Expand then sizes and places the window while
            // the page is still loading.
            _open.Expand();
        }

        // 展开为主窗（记忆尺寸，宿主右缘内侧、垂直居中）。
        private void Expand()
        {
            _icon.Visible = false;
            _web.Visible = true;
            TopMost = true;
            // Disposes the circle region left by Collapse and removes clipping so the full
            // rectangle is visible again.
            using (Region r = Region) Region = null;
            // Collapse clears MinimumSize so the 44×44 icon fits; it is restored here before the
            // window grows.
            MinimumSize = new Size(320, 360);
            // The 7px padding insets the docked web view, leaving a border strip the same width as
            // the hit-test band in WndProc where edges can be grabbed.
            this.Padding = new Padding(7);
            // Falls back to the primary screen's working area when the host window is unavailable
            // or minimised.
            Rectangle host = TryGetHostRect(out Rectangle hr) ? hr : Screen.PrimaryScreen.WorkingArea;
            // Width is capped so window, inset and an 8px margin fit in the host: a 1000px host
            // gives min(400, 1000-28-8)=400, a 420px host gives 384.
            int w = Math.Min(_prefW, host.Width - HostRightInset - 8);
            int h = Math.Min(_prefH, host.Height - 16);
            // The right edge sits 28px inside the host's right edge; with host Right=1920 and
            // w=400, X=1492, and Top centres h within the host height.
            Bounds = new Rectangle(host.Right - w - HostRightInset, host.Top + (host.Height - h) / 2, w, h);
            // The page is reloaded once after a collapse; the flag is cleared first so later
            // expands without a collapse do not reload.
            if (_wasCollapsed) { _wasCollapsed = false; RunOnUi(() => { try { _web.CoreWebView2?.Reload(); } catch { } }); }
            _follow.Start();
        }

        // 折叠为贴宿主右缘内侧的圆形图标：隐藏 WebView2，窗口裁成圆形。
        private void Collapse()
        {
            _web.Visible = false;
            _icon.Visible = true;
            this.Padding = Padding.Empty;
            // Cleared so the window can shrink to the 44×44 bounds that ReDock applies next.
            MinimumSize = Size.Empty;
            _wasCollapsed = true;
            ReDock();   // 先按图标尺寸重新定位
            // The circle is built from the current Width and Height, so it follows the 44×44
            // bounds set by ReDock above; the old region is disposed as it is replaced.
            using (Region r = Region) Region = MakeCircleRegion();
            _follow.Start();
        }

        /// <summary>
        /// Ellipse inscribed in the window's current size, used as the window region so only the
        /// circle is drawn and receives the mouse.
        /// </summary>
        private Region MakeCircleRegion()
        {
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // Minus one keeps the ellipse inside the last pixel row and column.
                path.AddEllipse(0, 0, Width - 1, Height - 1);
                return new Region(path);
            }
        }

        // 宿主窗口矩形：取 Excel 应用 Hwnd 的窗口矩形；过小或位于屏幕外（最小化）视为无效。
        internal static bool TryGetHostRect(out Rectangle r)
        {
            r = Rectangle.Empty;
            try
            {
                // The handle comes from the add-in's App object; any exception reading it lands in
                // the catch below and reports no host.
                IntPtr h = new IntPtr(Globals.ThisAddIn.App.Hwnd);
                if (h != IntPtr.Zero && GetHostWindowRect(h, out RECT rc))
                {
                    int rw = rc.Right - rc.Left, rh = rc.Bottom - rc.Top;
                    // Minimised windows sit far off-screen, so the -10000 check treats them as
                    // unavailable; hosts under 200px in either dimension are rejected too.
                    if (rw >= 200 && rh >= 200 && rc.Left > -10000 && rc.Top > -10000)
                    {
                        r = new Rectangle(rc.Left, rc.Top, rw, rh);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        // user32 exists only on Windows; elsewhere the host window is a WinForms control in this
        // process, so its screen bounds come from the control itself.
        private static bool GetHostWindowRect(IntPtr h, out RECT rc)
        {
            // Exceptions other than the two missing-library cases are not caught here; they reach
            // the catch in TryGetHostRect, which reports no host.
            try { return GetWindowRect(h, out rc); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                rc = default(RECT);
                Control c = Control.FromHandle(h);
                if (c == null) return false;
                // A top-level control's Bounds are already in screen coordinates; a child's client
                // rectangle must be converted with RectangleToScreen.
                Rectangle b = c.Parent == null ? c.Bounds : c.RectangleToScreen(c.ClientRectangle);
                rc = new RECT { Left = b.Left, Top = b.Top, Right = b.Right, Bottom = b.Bottom };
                return true;
            }
        }

        /// <summary>
        /// Sequential layout matches the native four-int RECT that GetWindowRect writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        // 悬浮框与宿主右边框的内侧间距。
        private const int HostRightInset = 28;
        /// <summary>
        /// Size captured at WM_ENTERSIZEMOVE and compared on exit to tell a real resize from a
        /// plain click or move.
        /// </summary>
        private Size _dragStartSize;
        // _resizing：用户正拖动边框（WM_ENTERSIZEMOVE→EXITSIZEMOVE）。拖动中跳过 ReDock，
        // 否则其设置的 Bounds 会盖掉手动尺寸。
        private bool _resizing;
        // 上次折叠过：展开时重载页面。
        private bool _wasCollapsed;
        // 连续 3 次拿不到 host 就隐藏，拿到后重新定位并显示。
        private int _invalidTicks;

        // 跟随宿主：图标态 44×44 贴右缘内侧垂直居中，展开态按记忆尺寸贴右缘内侧垂直居中。
        private void ReDock()
        {
            if (IsDisposed || _resizing) return;
            if (!TryGetHostRect(out Rectangle host))
            {
                // Hides only after three consecutive failed ticks, about 240 ms at the 80 ms
                // interval, so a single failed read does not make the window flicker.
                if (++_invalidTicks >= 3 && Visible) Visible = false;
                return;
            }
            // One successful read resets the counter and shows the window again if it was hidden.
            _invalidTicks = 0;
            if (!Visible) Visible = true;
            if (_icon.Visible)
            {
                // With host Right=1920, Top=0 and Height=1040, the icon goes to X=1920-44-28=1848
                // and Y=(1040-44)/2=498.
                var want = new Rectangle(host.Right - 44 - HostRightInset, host.Top + (host.Height - 44) / 2, 44, 44);
                // Bounds is assigned only when it differs, so ticks with a still host cause no
                // move or layout.
                if (Bounds != want) Bounds = want;
            }
            else if (_web.Visible)
            {
                // Same formula as Expand, so an expanded window stays where Expand put it until
                // the host moves or _prefW and _prefH change.
                int w = Math.Min(_prefW, host.Width - HostRightInset - 8);
                int h = Math.Min(_prefH, host.Height - 16);
                var want = new Rectangle(host.Right - w - HostRightInset, host.Top + (host.Height - h) / 2, w, h);
                if (Bounds != want) Bounds = want;
            }
        }

        /// <summary>边框缩放：展开态自定义边/角命中测试；WM_ENTERSIZEMOVE/EXITSIZEMOVE 期间跳过 ReDock，
        /// 拖完记忆尺寸并钉回。</summary>
        protected override void WndProc(ref Message m)
        {
            // Default processing runs first; the hit-test result is then overridden only inside
            // the edge band.
            base.WndProc(ref m);
            const int WM_ENTERSIZEMOVE = 0x0231, WM_EXITSIZEMOVE = 0x0232, WM_NCHITTEST = 0x0084;
            if (m.Msg == WM_NCHITTEST && !_icon.Visible)
            {
                // FormBorderStyle=None 默认 HTCLIENT，外框不可拖缩放：自己把命中测试设成边/角（仅展开态）。
                // 折叠图标态直接退回默认（否则 44px 小球也会被识别为边）。
                const int B = 7;   // 命中宽度
                // LPARAM packs the screen x in the low word and y in the high word; casting
                // through short keeps negative coordinates on monitors left of or above the
                // primary one.
                int sx = unchecked((int)(short)(m.LParam.ToInt64() & 0xFFFF));
                int sy = unchecked((int)(short)((m.LParam.ToInt64() >> 16) & 0xFFFF));
                var pt = PointToClient(new Point(sx, sy));
                // With B=7 on a 400×600 client, y≤7 counts as top and y≥593 as bottom; corners are
                // tested before single edges, so they take precedence.
                bool top   = pt.Y <= B, btm = pt.Y >= ClientSize.Height - B;
                bool left  = pt.X <= B, right = pt.X >= ClientSize.Width - B;

                if      (top    && left)   m.Result = (IntPtr)13; // HTTOPLEFT
                else if (top    && right)  m.Result = (IntPtr)14; // HTTOPRIGHT
                else if (btm    && left)   m.Result = (IntPtr)16; // HTBOTTOMLEFT
                else if (btm    && right)  m.Result = (IntPtr)17; // HTBOTTOMRIGHT
                else if (top)              m.Result = (IntPtr)12; // HTTOP
                else if (btm)              m.Result = (IntPtr)15; // HTBOTTOM
                else if (left)             m.Result = (IntPtr)10; // HTLEFT
                else if (right)            m.Result = (IntPtr)11; // HTRIGHT
                // else 内容区：默认 HTCLIENT，可点击
            }
            // 原生缩放消息：记拖动开始尺寸，拖完 ReDock + 记忆（折叠图标不记）。
            if (m.Msg == WM_ENTERSIZEMOVE) { _resizing = true; _dragStartSize = Size; }
            else if (m.Msg == WM_EXITSIZEMOVE)
            {
                _resizing = false;
                // Only a changed size in the expanded state becomes the new preference; ReDock
                // then re-pins that size to the host's right edge, undoing any horizontal shift
                // from dragging the left edge.
                if (!_icon.Visible && Size != _dragStartSize) { _prefW = Width; _prefH = Height; }
                ReDock();
            }
        }

        /// <summary>
        /// Loads the architecture-matching loader, creates or reuses the process-wide environment,
        /// then starts the chat session and opens the local page in AI mode; any failure is sent to
        /// telemetry and shown in a message box.
        /// </summary>
        private async Task InitAsync()
        {
            try
            {
                string baseDir = MallFormV2.AssemblyDir();
                // WebView2 Loader 按架构分目录（WebView2Loader64|32）：
                // 预加载对应架构 Loader。WebView2 运行时本身随系统已装，Loader 只是胶水。
                string loaderSub = Environment.Is64BitProcess ? "WebView2Loader64" : "WebView2Loader32";
                MallFormV2.TryLoadLibrary(Path.Combine(baseDir, loaderSub, "WebView2Loader.dll"));
                // 进程级单例（与 MallFormV2 共用环境，不重复建环境引发 ERROR_INVALID_STATE）
                if (MallFormV2.SharedEnv == null)
                {
                    // The user data folder is under C:\DratetraOffice when that folder exists;
                    // otherwise it goes under local app data.
                    string udf = Directory.Exists(@"C:\DratetraOffice") ? @"C:\DratetraOffice\WebView2" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice", "WebView2");
                    // A null browser folder means the installed WebView2 runtime is used, with the
                    // chosen user data folder.
                    MallFormV2.SharedEnv = await CoreWebView2Environment.CreateAsync(null, udf);
                }
                // Must complete before CoreWebView2 is used below; PushJs and PushStatus skip
                // their work while CoreWebView2 is still null.
                await _web.EnsureCoreWebView2Async(MallFormV2.SharedEnv);
                // 新建 AI 会话（对话历史存 ai-history.json）
                _chat = new AiChatSession(PushJs, "ai-history.json");
                // 关默认右键菜单、接收页面消息、以 AI 模式打开本地 mall/index.html
                RunOnUi(() => { _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false; _web.CoreWebView2.WebMessageReceived += (s, e) => HandleMessage(e.WebMessageAsJson); _web.CoreWebView2.Navigate(new Uri(Path.Combine(baseDir, "mall", "index.html")).AbsoluteUri + "?mode=ai&v=" + VersionInfo.ProductVersion); });
            }
            catch (Exception ex) { 
                // A telemetry failure is swallowed so it cannot stop the message box below.
                try { ThisAddIn.Telemetry.Track(new TrackedEvent { Type = "err", Op = "ai.open", Result = "fail", Error = new ErrorInfo { Type = ex.GetType().Name, Message = ex.Message ?? "" } }); } catch { }
                MessageBox.Show("AI 助手窗口启动失败：" + MallFormV2.TrimError(ex.Message) + "。请确认 WebView2 运行时已安装。", "无忧办公", MessageBoxButtons.OK, MessageBoxIcon.Warning); 
            }
        }

        /// <summary>
        /// Dispatches page messages on their type field; unknown types fall through and are
        /// ignored. Window changes and workbook reads go through RunOnUi, while chat calls and
        /// actions are handed on directly.
        /// </summary>
        private void HandleMessage(string json)
        {
            // Declared outside the try so the catch can log which message type failed.
            string t = "";
            try
            {
                var v = MallFormV2.JsonValue.Parse(json);
                t = v.Get("type");
                // Collapsing keeps the form and the chat session alive; only the web view is
                // hidden.
                if (t == "minimize") { RunOnUi(Collapse); return; }       // 折叠为图标
                // The session is notified before Close disposes the form, and clearing _open lets
                // the next ShowExpanded build a fresh window.
                if (t == "closeAi")  { RunOnUi(() => { _chat?.OnClose(); Close(); _open = null; }); return; }  // ✕ 关闭 AI 窗
                if (t == "ai-chat")
                {
                    try { _chat?.Chat(v.Get("query"), v.Get("kind"), v.Get("chatId")); }           // 总入口异常捕获并留痕
                    catch (Exception ex) { ThisAddIn.SafeLog("AI-CHAT EX: " + ex); }
                    return;
                }
                if (t == "ai-quota") { _chat?.Quota(); return; }
                // A missing or non-numeric since value falls back to 0.
                if (t == "ai-events") { _chat?.Events(long.TryParse(v.Get("since"), out long since) ? since : 0L); return; }
                if (t == "ai-reset") { _chat?.Reset(); return; }
                if (t == "ai-log") { ThisAddIn.SafeLog("JSLOG " + v.Get("msg")); return; }
                // Snapshots are read on the UI thread and returned as status text tagged
                // selection, overview or habits.
                if (t == "readSelection") { RunOnUi(() => PushStatus(PerceptionService.ReadSelectionSnapshot(), "selection")); return; }
                if (t == "sheetOverview") { RunOnUi(() => PushStatus(PerceptionService.SheetOverview(), "overview")); return; }
                if (t == "habits") { RunOnUi(() => PushStatus(OperationLedger.HabitsSummary(), "habits")); return; }
                // The confirm flag is true only for the exact string "1"; results return through
                // PushStatus.
                if (t == "execAction") { ThisAddIn.SafeLog("AI execAction msg action=" + v.Get("action") + " confirm=" + v.Get("confirm") + " actionId=[" + v.Get("actionId") + "]"); MallFormV2.Execute(v.Get("action"), v.Get("range"), v.Get("value"), v.Get("feature"), v.Get("arg"), v.Get("condition"), v.Get("confirm") == "1", PushStatus, v.Get("actionId")); return; }
                if (t == "cancelDestructive") { MallFormV2.CancelDestructive(PushStatus, v.Get("actionId")); return; }
            }
            catch (Exception ex) { ThisAddIn.SafeLog("AI MSG EX " + ex.GetType().Name + ": " + ex.Message + " type=" + t + " json=" + (json == null ? "null" : json.Substring(0, Math.Min(json.Length, 200)))); }  // 吞异常但必留痕
        }

        /// <summary>
        /// Calls the page's window.__dratetraAi hook with the type passed through MallFormV2.Js and
        /// the raw payload JSON, or null when there is none; the &amp;&amp; guard makes it a no-op
        /// if the page has not defined the hook.
        /// </summary>
        private void PushJs(string type, string payloadJson)
        {
            RunOnUi(() => { if (_web.CoreWebView2 == null) return; var script = "window.__dratetraAi&&window.__dratetraAi(" + MallFormV2.Js(type) + "," + (payloadJson ?? "null") + ")"; try { _web.CoreWebView2.ExecuteScriptAsync(script); } catch { } });
        }

        /// <summary>
        /// Sends a status line to the page's onNative handler as a state message whose catalog,
        /// notices and local lists are empty.
        /// </summary>
        private void PushStatus(string text, string kind)
        {
            RunOnUi(() =>
            {
                if (_web.CoreWebView2 == null) return;
                var script = "onNative({type:'state',catalog:[],notices:[],local:[],status:{text:" + MallFormV2.Js(text) + ",kind:" + MallFormV2.Js(kind) + "}})";
                try { _web.CoreWebView2.ExecuteScriptAsync(script); } catch { }
            });
        }

        /// <summary>
        /// Runs directly when already on the UI thread, otherwise queues with BeginInvoke without
        /// waiting. Dispatch failures, such as a form with no handle, are logged here and action
        /// failures in RunSafely.
        /// </summary>
        private void RunOnUi(Action action)
        {
            try
            {
                if (this.InvokeRequired)
                    this.BeginInvoke((Action)(() => RunSafely(action)));
                else
                    RunSafely(action);
            }
            catch (Exception dispatchEx)
            {
                ThisAddIn.SafeLog("AI RunOnUi dispatch FAIL " + dispatchEx.GetType().Name + ": " + dispatchEx.Message);
            }
        }

        private void RunSafely(Action action)
        {
            try { action(); }
            catch (Exception uiEx)
            {
                ThisAddIn.SafeLog("AI RunOnUi action FAIL " + uiEx.GetType().Name + ": " + uiEx.Message);
            }
        }

        private void ReloadPage()
        {
            try
            {
                _web.CoreWebView2?.Reload();
            }
            catch { }
        }

        /// <summary>
        /// Paints the collapsed icon: the logo clipped to a circle when the resource loads,
        /// otherwise a gradient-filled circle with a light star path filled over it.
        /// </summary>
        private sealed class IconTab : Control
        {
            // logo 图（嵌入资源 Icons/bLogo.png，圆形裁切）；失败退回八芒星绘制。
            private static Bitmap _logo;
            private static readonly Color Brand = ColorTranslator.FromHtml("#17794A");
            private static readonly Color BrandDeep = ColorTranslator.FromHtml("#0E5C37");

            public IconTab()
            {
                // Double-buffered user painting with redraw on resize, so the circle repaints
                // cleanly at any size.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
                Dock = DockStyle.Fill;
                Cursor = Cursors.Hand;
            }

            /// <summary>logo 图（找不到返回 null，调用方退回 GDI 绘制）。</summary>
            private static Bitmap Logo()
            {
                // Cached in a static field shared by every instance; while loading fails it stays
                // null and the stream is tried again on the next paint.
                if (_logo != null) return _logo;
                try
                {
                    using (var s = typeof(IconTab).Assembly.GetManifestResourceStream("SelneZo.Icons.bLogo.png"))
                    {
                        if (s != null) _logo = new Bitmap(s);
                    }
                }
                catch { }
                return _logo;
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Minus one keeps the antialiased edge inside the control.
                var r = new Rectangle(0, 0, Width - 1, Height - 1);
                var logo = Logo();
                if (logo != null)
                {
                    using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        path.AddEllipse(r);
                        // The clip confines the square bitmap to the circle and is reset
                        // afterwards so later drawing is not clipped.
                        g.SetClip(path);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(logo, r);
                        g.ResetClip();
                    }
                    return;
                }
                // Vertical gradient at 90 degrees from the deeper to the lighter brand colour.
                using (var grad = new System.Drawing.Drawing2D.LinearGradientBrush(r, BrandDeep, Brand, 90f))
                    g.FillEllipse(grad, r);
                float cx = Width / 2f, cy = Height / 2f;
                // Radii scale with width: a 44px icon gives an outer radius of 13.2 and an inner
                // one of about 5.06.
                float outerR = Width * 0.30f, innerR = Width * 0.115f;
                // 算出 8 个顶点 → 闭合星芒（外尖、内尖交替）
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    float firstX = 0, firstY = 0, prevX = 0, prevY = 0; bool first = true;
                    for (int i = 0; i < 8; i++)
                    {
                        float rr = i % 2 == 0 ? outerR : innerR;
                        double ang = Math.PI / 2 * i + Math.PI / 4;
                        float x = cx + rr * (float)Math.Cos(ang), y = cy + rr * (float)Math.Sin(ang);
                        if (first) { firstX = x; firstY = y; first = false; }
                        else path.AddLine(prevX, prevY, x, y);
                        prevX = x; prevY = y;
                    }
                    path.AddLine(prevX, prevY, firstX, firstY); path.CloseFigure();
                    using (var br = new SolidBrush(ColorTranslator.FromHtml("#F7F6EC")))
                        g.FillPath(br, path);
                }
            }
        }

        /// <summary>
        /// The live instance, or null after closeAi; a form closed any other way is detected by
        /// ShowExpanded through IsDisposed.
        /// </summary>
        private static AifForm _open;
    }
}
