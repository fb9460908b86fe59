/*
 * Wires the Excel sheet events to this class's handlers and starts a one-second timer that runs
 * TickDiff.
 */
namespace SelneZo
{
    internal static partial class PerceptionService
    {
        private static Microsoft.Office.Interop.Excel.Application _app;

        /// <summary>加载项启动时调用：在当前 Excel 上挂四个事件（换了 Application 则从旧的摘下），并启动选区差异/结构体检定时器。</summary>
        internal static void Start()
        {
            var app = Globals.ThisAddIn.App;
            // Calling this again with the same Application does nothing; with a new one, the
            // handlers move off the old instance and onto the new one, while the timer is created
            // only once, guarded by _started.
            if (app == null || ReferenceEquals(app, _app)) return;
            if (_app != null)
            {
                _app.SheetSelectionChange -= OnSheetSelectionChanged;
                _app.SheetChange -= OnSheetChanged;
                _app.SheetBeforeDoubleClick -= OnBeforeDoubleClick;
                _app.SheetBeforeRightClick -= OnBeforeRightClick;
            }
            app.SheetSelectionChange += OnSheetSelectionChanged;
            app.SheetChange += OnSheetChanged;
            app.SheetBeforeDoubleClick += OnBeforeDoubleClick;
            app.SheetBeforeRightClick += OnBeforeRightClick;
            _app = app;
            if (_started) return;
            _snapTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _snapTimer.Tick += (s, e) => TickDiff();
            _snapTimer.Start();
            _started = true;
        }
    }
}
