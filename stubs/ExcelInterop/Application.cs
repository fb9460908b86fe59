// Stand-in for Excel's Application, Workbooks, Workbook and Sheets: the host's workbooks in memory, the five sheet events and file hand-offs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetBeforeDoubleClickEventHandler(object Sh, Range Target, ref bool Cancel);
    public delegate void AppEvents_SheetBeforeRightClickEventHandler(object Sh, Range Target, ref bool Cancel);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);

    public interface _Application
    {
        Range get_Range(object Cell1, object Cell2 = null);
    }

    public class WorksheetFunction
    {
        /// <summary>Counts non-empty cells (values or formulas) of a range.</summary>
        public double CountA(object Arg1)
        {
            if (!(Arg1 is Range r)) return Com.Given(Arg1) ? 1 : 0;
            return r.Areas_.Sum(a => r.Sheet.StoredIn(a).Count(kv => kv.Value.HasContent));
        }
    }

    public class Application : _Application
    {
        private ExcelWindow _window;
        internal object Clipboard;

        public Application()
        {
            Workbooks = new Workbooks(this);
            ActiveWindow = new Window(this);
        }

        public Workbooks Workbooks { get; }
        public Window ActiveWindow { get; }
        public WorksheetFunction WorksheetFunction { get; } = new WorksheetFunction();
        public bool Interactive { get; set; } = true;
        public Microsoft.Office.Core.CommandBars CommandBars => new Microsoft.Office.Core.CommandBars(() => _window != null && !_window.IsDisposed && _window.Editing);
        public bool DisplayAlerts { get; set; } = true;
        public XlCutCopyMode CutCopyMode { get => Clipboard == null ? 0 : XlCutCopyMode.xlCopy; set { if (value == 0) Clipboard = null; } }

        public Workbook ActiveWorkbook { get; internal set; }
        public dynamic ActiveSheet => ActiveWorkbook?.ActiveSheetInternal;
        public dynamic Selection => ActiveWorkbook?.ActiveSheetInternal?.Selection;
        public Sheets Worksheets => (ActiveWorkbook ?? throw Com.Fail("没有打开的工作簿")).Worksheets;

        public RangeAccessor Range => new RangeAccessor(ActiveWorkbook?.ActiveSheetInternal ?? throw Com.Fail("没有活动工作表"));
        public Range get_Range(object Cell1, object Cell2 = null) => Range[Cell1, Cell2];

        /// <summary>Handle of the Excel window (a plain WinForms window showing the active sheet).</summary>
        public int Hwnd
        {
            get
            {
                if (_window == null || _window.IsDisposed) _window = new ExcelWindow(this);
                return (int)_window.Handle;
            }
        }

        /// <summary>Shows or hides the Excel window.</summary>
        public bool Visible
        {
            get => _window != null && !_window.IsDisposed && _window.Visible;
            set { if (value) { Hwnd.ToString(); _window.Show(); } else _window?.Hide(); }
        }

        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetBeforeDoubleClickEventHandler SheetBeforeDoubleClick;
        public event AppEvents_SheetBeforeRightClickEventHandler SheetBeforeRightClick;
        public event AppEvents_SheetActivateEventHandler SheetActivate;

        internal void RaiseChange(Worksheet sh, Range target) { SheetChange?.Invoke(sh, target); _window?.Refresh(); }
        internal void RaiseSelection(Worksheet sh, Range target) { SheetSelectionChange?.Invoke(sh, target); _window?.ShowSelection(); }
        internal void RaiseActivate(Worksheet sh) { SheetActivate?.Invoke(sh); _window?.Refresh(); }
        internal void RefreshWindow() => _window?.Refresh();

        /// <summary>A double click on a cell as the user makes it in the window; returns whether a handler cancelled Excel's own edit.</summary>
        public bool DoubleClick(Range Target) { bool cancel = false; SheetBeforeDoubleClick?.Invoke(Target.Sheet, Target, ref cancel); return cancel; }

        /// <summary>A right click on a cell as the user makes it in the window; returns whether a handler cancelled Excel's menu.</summary>
        public bool RightClick(Range Target) { bool cancel = false; SheetBeforeRightClick?.Invoke(Target.Sheet, Target, ref cancel); return cancel; }
    }

    public class Workbooks : IEnumerable
    {
        private readonly Application _app;
        internal readonly List<Workbook> List = new List<Workbook>();
        private int _seq;
        internal Workbooks(Application app) { _app = app; }

        public int Count => List.Count;
        public Workbook this[object Index]
        {
            get
            {
                if (Index is string name) return List.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw Com.Fail("找不到工作簿：" + name);
                int i = Convert.ToInt32(Index);
                return i >= 1 && i <= List.Count ? List[i - 1] : throw Com.Fail("工作簿序号越界");
            }
        }
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        public Workbook Add(object Template = null)
        {
            // This stub ignores Template and always gives the new workbook one sheet, whereas
            // Excel's Workbooks.Add uses a given template and otherwise the sheet count set in its
            // options.
            var wb = new Workbook(_app, "工作簿" + (++_seq), null);
            wb.AddSheet(null);
            Register(wb);
            return wb;
        }

        internal void Register(Workbook wb)
        {
            List.Add(wb);
            wb.Activate();
        }

        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null,
            object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null, object Editable = null,
            object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            string full;
            try { full = Path.GetFullPath(Filename); } catch (Exception ex) { throw Com.Fail("无法打开文件：" + ex.Message); }
            if (!File.Exists(full)) throw Com.Fail("找不到文件：" + Filename);
            var open = List.FirstOrDefault(w => string.Equals(w.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (open != null) { open.Activate(); return open; }
            if (List.Any(w => string.Equals(w.Name, Path.GetFileName(full), StringComparison.OrdinalIgnoreCase)))
                throw Com.Fail("不能同时打开两个同名的工作簿：" + Path.GetFileName(full));
            var wb = new Workbook(_app, Path.GetFileName(full), full) { ReadOnly = Com.Flag(ReadOnly, false) };
            FileIo.Load(wb, full, Com.Given(Password) ? Convert.ToString(Password) : null);
            Register(wb);
            return wb;
        }
    }

    public interface _Workbook
    {
        void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null);
    }

    public class Workbook : _Workbook
    {
        internal readonly List<Worksheet> SheetList = new List<Worksheet>();
        internal Worksheet ActiveSheetInternal;
        internal bool ReadOnly;
        internal string OpenPassword = "";

        internal Workbook(Application app, string name, string path)
        {
            Application = app; Name = name; FullPath = path;
            Worksheets = new Sheets(this);
        }

        internal string FullPath;
        public Application Application { get; }
        public string Name { get; private set; }
        public string FullName => FullPath ?? Name;
        public Sheets Worksheets { get; }
        public dynamic ActiveSheet => ActiveSheetInternal;
        public XlFileFormat FileFormat { get; internal set; } = XlFileFormat.xlOpenXMLWorkbook;
        /// <summary>The password needed to open the saved file ("" = none).</summary>
        public string Password { get => OpenPassword.Length > 0 ? "********" : ""; set => OpenPassword = value ?? ""; }

        public void Activate()
        {
            Application.ActiveWorkbook = this;
            Application.RefreshWindow();
        }

        internal void ActivateSheet(Worksheet ws)
        {
            bool changed = ActiveSheetInternal != ws;
            if (Application.ActiveWorkbook != this) Activate();
            Application.ActiveWorkbook = this;
            ActiveSheetInternal = ws;
            if (ws.Selection == null) ws.Selection = new Range(ws, new[] { new Rect(1, 1, 1, 1) });
            if (changed) Application.RaiseActivate(ws);
        }

        internal string UniqueName(string baseName)
        {
            if (!SheetList.Any(s => string.Equals(s.Name, baseName, StringComparison.OrdinalIgnoreCase))) return baseName;
            for (int i = 2; ; i++)
            {
                string n = baseName + " (" + i + ")";
                if (n.Length > 31) n = baseName.Substring(0, Math.Max(1, 31 - (" (" + i + ")").Length)) + " (" + i + ")";
                if (!SheetList.Any(s => string.Equals(s.Name, n, StringComparison.OrdinalIgnoreCase))) return n;
            }
        }

        internal Worksheet AddSheet(string name, int? at = null)
        {
            if (name == null) { int i = SheetList.Count + 1; while (SheetList.Any(s => s.Name == "Sheet" + i)) i++; name = "Sheet" + i; }
            var ws = new Worksheet(this, name);
            InsertSheet(ws, at ?? SheetList.Count);
            if (ActiveSheetInternal == null) { ActiveSheetInternal = ws; ws.Selection = new Range(ws, new[] { new Rect(1, 1, 1, 1) }); }
            return ws;
        }

        internal void InsertSheet(Worksheet ws, int index) => SheetList.Insert(Math.Max(0, Math.Min(index, SheetList.Count)), ws);

        internal void RemoveSheet(Worksheet ws)
        {
            int i = SheetList.IndexOf(ws);
            SheetList.Remove(ws);
            if (ActiveSheetInternal == ws && SheetList.Count > 0) ActivateSheet(SheetList[Math.Max(0, i - 1)]);
        }

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (Com.Flag(SaveChanges, false)) { if (Com.Given(Filename)) SaveAs(Filename); else Save(); }
            Application.Workbooks.List.Remove(this);
            if (Application.ActiveWorkbook == this) { Application.ActiveWorkbook = null; Application.Workbooks.List.LastOrDefault()?.Activate(); }
        }

        public void Save()
        {
            if (FullPath == null) throw Com.Fail("工作簿尚未保存过，请使用另存为");
            if (ReadOnly) throw Com.Fail("工作簿以只读方式打开，无法保存");
            FileIo.Save(this, FullPath, FileFormat);
        }

        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null, object ReadOnlyRecommended = null,
            object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null, object AddToMru = null,
            object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            if (!Com.Given(Filename)) throw Com.Fail("缺少文件名");
            string path = Path.GetFullPath(Convert.ToString(Filename));
            var fmt = Com.Given(FileFormat) ? (XlFileFormat)Convert.ToInt32(FileFormat) : FileIo.FormatOf(path);
            // As in current Excel, the normal workbook format is the current default, .xlsx, whatever the extension.
            if (fmt == XlFileFormat.xlWorkbookNormal) fmt = XlFileFormat.xlOpenXMLWorkbook;
            if (Com.Given(Password)) OpenPassword = Convert.ToString(Password);
            FileIo.Save(this, path, fmt);
            FullPath = path; Name = Path.GetFileName(path); this.FileFormat = fmt; ReadOnly = false;
        }

        public void SaveCopyAs(object Filename = null)
        {
            if (!Com.Given(Filename)) throw Com.Fail("缺少文件名");
            string path = Path.GetFullPath(Convert.ToString(Filename));
            // Here the copy's format follows the target extension, whereas Excel's SaveCopyAs
            // writes the workbook in its own current format whatever the extension.
            FileIo.Save(this, path, FileIo.FormatOf(path));
        }

        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename = null, object Quality = null, object IncludeDocProperties = null, object IgnorePrintAreas = null,
            object From = null, object To = null, object OpenAfterPublish = null, object FixedFormatExtClassPtr = null)
        {
            if (!Com.Given(Filename)) throw Com.Fail("缺少文件名");
            // Type is ignored and a PDF is always written, and Quality, From, To, IgnorePrintAreas
            // and OpenAfterPublish are ignored too. Excel writes XPS for xlTypeXPS and honours
            // those arguments.
            FileIo.WritePdf(SheetList.Where(s => s.Visible == XlSheetVisibility.xlSheetVisible).ToList(), Path.GetFullPath(Convert.ToString(Filename)));
        }

        /// <summary>
        /// Only Copies and PrToFileName are used here. Excel's PrintOut also honours the page
        /// range, preview, printer choice, collation and print-to-file arguments.
        /// </summary>
        public void PrintOut(object From = null, object To = null, object Copies = null, object Preview = null, object ActivePrinter = null,
            object PrintToFile = null, object Collate = null, object PrToFileName = null, object IgnorePrintAreas = null)
            => FileIo.Print(SheetList.Where(s => s.Visible == XlSheetVisibility.xlSheetVisible).ToList(), Com.Given(Copies) ? Convert.ToInt32(Copies) : 1, Com.Given(PrToFileName) ? (string)PrToFileName : null);
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook _wb;
        internal Sheets(Workbook wb) { _wb = wb; }

        public int Count => _wb.SheetList.Count;
        public IEnumerator GetEnumerator() => _wb.SheetList.ToList().GetEnumerator();

        public dynamic this[object Index]
        {
            get
            {
                if (Index is string name) return _wb.SheetList.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw Com.Fail("找不到工作表：" + name);
                int i = Convert.ToInt32(Index);
                return i >= 1 && i <= Count ? _wb.SheetList[i - 1] : throw Com.Fail("工作表序号越界");
            }
        }

        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Count and Type are ignored, so exactly one worksheet is added, whereas Excel adds
            // Count sheets of the given Type.
            int at = Com.Given(Before) ? ((Worksheet)Before).Index - 1 : Com.Given(After) ? ((Worksheet)After).Index : (_wb.ActiveSheetInternal?.Index ?? 1) - 1;
            var ws = _wb.AddSheet(null, at);
            _wb.ActivateSheet(ws);
            return ws;
        }
    }
}
