/*
 * Shared fixtures for the SelneZo add-in tests. Book creates an Excel application with one
 * workbook, installs it as the process-wide add-in, and offers helpers to fill cells, open a
 * module host on a selection, run chat-panel actions and step the add-in's undo history. Its
 * static constructor runs once per process and points HOME, LOCALAPPDATA and XDG_DATA_HOME into a
 * temp folder, so files the add-in writes land there. Answer drives modal WinForms dialogs from a
 * 50 ms timer, matching each step by button text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using SelneZo;
using Xunit;
using Button = System.Windows.Forms.Button;
using TextBox = System.Windows.Forms.TextBox;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Dratetra.Tests.SelneZo
{
    /// <summary>The add-in's statics (Globals, undo history, config) are process-wide: these tests run alone.</summary>
    [CollectionDefinition("SelneZo", DisableParallelization = true)]
    public class SelneZoCollection { }

    /// <summary>A stand-in Excel with one workbook, handed to the add-in as the host would (Globals.ThisAddIn.App).</summary>
    internal sealed class Book
    {
        /// <summary>
        /// One folder per test process, named with a fresh GUID, so runs do not share files.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "selnezo-tests-" + Guid.NewGuid().ToString("N"));

        static Book()
        {
            Directory.CreateDirectory(Root);
            // The folder is deleted when the process exits; an IOException, such as a file still
            // open, leaves it behind rather than failing shutdown.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
            // A variable that already points under the temp path, such as one set by a TempHome,
            // is left alone; any other value is replaced with Root.
            foreach (var name in new[] { "HOME", "LOCALAPPDATA", "XDG_DATA_HOME" })
                if (!(Environment.GetEnvironmentVariable(name) ?? "").StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
                    Environment.SetEnvironmentVariable(name, Root);
            Environment.SetEnvironmentVariable("EXCEL_STANDIN_PRINT_DIR", Path.Combine(Root, "print"));
        }

        public readonly Application App = new Application();
        public readonly Workbook Wb;
        public readonly Worksheet Ws;

        public Book()
        {
            // LocalApplicationData must resolve under the temp path before the add-in is created,
            // so the add-in never writes into the real profile folder.
            Assert.StartsWith(Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            Wb = App.Workbooks.Add();
            Ws = (Worksheet)Wb.Worksheets[1];
            // Each Book replaces the process-wide add-in, so the add-in code works against the
            // Book created most recently.
            Globals.ThisAddIn = new ThisAddIn(App);
        }

        public Range R(string a1) => Ws.Range[a1];
        public object V(string a1) => R(a1).Value2;

        /// <summary>Fills rows from A1 down, one array per row.</summary>
        public Book Rows(string topLeft, params object[][] rows)
        {
            // Ragged rows are padded: the grid is as wide as the longest row, and shorter rows
            // leave null cells. For example, rows {1,2} and {3} give a 2 x 2 grid with null at
            // [1,1]. With no rows, Max throws.
            var grid = new object[rows.Length, rows.Max(r => r.Length)];
            for (int r = 0; r < rows.Length; r++) for (int c = 0; c < rows[r].Length; c++) grid[r, c] = rows[r][c];
            // One bulk Value2 write to the range that starts at topLeft, resized to the grid.
            R(topLeft).Resize[rows.Length, grid.GetLength(1)].Value2 = grid;
            return this;
        }

        public VstoModuleHost Host(string selection)
        {
            // The range is selected before TryCreate, so the host is created while that selection
            // is active.
            R(selection).Select();
            return VstoModuleHost.TryCreate();
        }

        /// <summary>Runs an AI action the way the chat panel does and returns what it pushed back.</summary>
        public List<(string text, string kind)> Exec(string action, string range, string value = null, string feature = null, string arg = null,
            string condition = null, bool confirmed = false, string actionId = null)
        {
            var pushed = new List<(string, string)>();
            // The push callback may run on other threads, so additions are locked; the list holds
            // whatever was pushed by the time Execute returns.
            MallFormV2.Execute(action, range, value, feature, arg, condition, confirmed, (t, k) => { lock (pushed) pushed.Add((t, k)); }, actionId);
            return pushed;
        }

        /// <summary>
        /// Fails the test when Undo or Redo returns null.
        /// </summary>
        public static void Undo() => Assert.NotNull(AppAssembly.Undo.Undo());
        public static void Redo() => Assert.NotNull(AppAssembly.Undo.Redo());
    }

    /// <summary>Answers the next modal dialogs the code opens on this thread, as a user would: types the text, presses the button.</summary>
    internal sealed class Answer : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the thread that created it while that thread pumps messages. A
        /// modal dialog's loop pumps them, so ticks still fire while the code under test waits in
        /// the dialog.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 50 };
        /// <summary>Title and label texts of each dialog at the moment it was answered.</summary>
        public readonly List<string> Seen = new List<string>();

        public Answer(string button, string text = null) : this((button, text)) { }

        public Answer(params (string button, string text)[] steps)
        {
            // Index of the next step to answer, captured by the tick handler and kept across
            // ticks.
            int next = 0;
            _timer.Tick += (s, e) =>
            {
                // Only modal forms are searched. A form without the expected button is skipped, so
                // another dialog can be answered on a later tick.
                foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    var controls = All(f).ToList();
                    // Ampersands are stripped, so a button labelled &OK matches the step text OK.
                    var press = controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == steps[next].button);
                    if (press == null) continue;
                    Seen.Add(f.Text + "|" + string.Join("|", controls.OfType<Label>().Select(l => l.Text)));
                    var box = controls.OfType<TextBox>().FirstOrDefault();
                    // The text goes into the first TextBox found in a depth-first walk; a step
                    // with null text leaves the box unchanged.
                    if (steps[next].text != null && box != null) box.Text = steps[next].text;
                    // After the last step the timer stops, so any later dialogs go unanswered.
                    if (++next == steps.Length) _timer.Stop();
                    press.PerformClick();
                    // At most one dialog is answered per tick.
                    return;
                }
            };
            _timer.Start();
        }

        private static IEnumerable<Control> All(Control c)
        {
            // Yields every descendant control, parent before children.
            foreach (Control k in c.Controls) { yield return k; foreach (var x in All(k)) yield return x; }
        }

        public void Dispose() { _timer.Stop(); _timer.Dispose(); }
    }
}
