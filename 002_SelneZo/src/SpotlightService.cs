/*
 * Turns an active row-and-column highlight on and off by adding a conditional-format rule to a
 * sheet's UsedRange and recalculating the sheet so the rule follows the active cell.
 * Selection-change and sheet-activate events, subscribed only while enabled, move the rule onto
 * each newly visited sheet, and _lastSheetKey stops the rule from being rebuilt on every click
 * within the same sheet. Disable unsubscribes and then strips matching rules from every open
 * worksheet; Cleanup only unsubscribes and resets state, leaving the rules in place.
 */
using System;
using Microsoft.Office.Interop.Excel;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>
    /// SPOTLIGHT — highlights the active row and column while enabled. Rules live on
    /// worksheets as UsedRange conditional-format conditions.
    /// </summary>
    internal static partial class SpotlightService
    {
        private static bool _enabled;
        /// <summary>
        /// Workbook and name of the sheet that last received a rule, compared ordinally; reset to empty so the
        /// next event always reapplies.
        /// </summary>
        private static string _lastSheetKey = "";

        public static bool IsEnabled
        {
            get { return _enabled; }
        }

        public static void Toggle()
        {
            if (_enabled) Disable();
            else Enable();
        }

        public static void Disable()
        {
            _enabled = false;
            _lastSheetKey = "";
            Application app = null;
            try { app = Globals.ThisAddIn.App; }
            catch (Exception ex) { ThisAddIn.SafeLog("SPOTLIGHT disable: app unavailable: " + ex.Message); }
            if (app == null) return;

            // Events are detached before cleaning so that no selection change can add a rule back
            // while the sheets are being cleared.
            Unsubscribe(app);
            int removed = 0;
            try
            {
                // Only worksheets of open workbooks are cleaned; a failure on one aborts the loop and
                // later sheets keep their rules.
                foreach (Workbook book in app.Workbooks)
                    foreach (Worksheet sheet in book.Worksheets)
                        removed += RemoveFromSheet(sheet);
            }
            catch (Exception ex) { ThisAddIn.SafeLog("SPOTLIGHT disable failed: " + ex.Message); }
            ThisAddIn.SafeLog("SPOTLIGHT disabled, rules removed: "
                              + removed.ToString());
        }

        public static void Cleanup()
        {
            // Unlike Disable, no conditional-format rules are removed here; any sheet that
            // received one keeps it.
            _enabled = false;
            _lastSheetKey = "";
            try
            {
                Application app = Globals.ThisAddIn.App;
                if (app == null) return;
                Unsubscribe(app);
            }
            catch (Exception ex) { ThisAddIn.SafeLog("SPOTLIGHT cleanup failed: " + ex.Message); }
        }

        private static void Enable()
        {
            Application app = Globals.ThisAddIn.App;
            if (app == null) return;
            _enabled = true;
            app.SheetSelectionChange += OnSelectionChange;
            app.SheetActivate += OnSheetActivate;
            // The active sheet is handled right away, because no event fires until the user
            // selects a cell or switches sheets.
            Worksheet sheet = ActiveSheet(app);
            FollowSheet(sheet);
            Recalculate(sheet);
            ThisAddIn.SafeLog("SPOTLIGHT enabled");
        }

        private static void Unsubscribe(Application app)
        {
            try
            {
                app.SheetSelectionChange -= OnSelectionChange;
                app.SheetActivate -= OnSheetActivate;
            }
            catch (Exception ex) { ThisAddIn.SafeLog("SPOTLIGHT unsubscribe failed: " + ex.Message); }
        }

        private static void OnSelectionChange(object sh, Range target)
        {
            if (!_enabled) return;
            try
            {
                // The sheet is taken from the target range rather than from the sh argument; if
                // that lookup throws, the null sheet makes both calls below do nothing.
                Worksheet targetSheet = null;
                try { if (target != null) targetSheet = target.Worksheet; }
                catch { }
                FollowSheet(targetSheet);
                Recalculate(targetSheet);
            }
            catch (Exception ex) { ThisAddIn.SafeLog("SPOTLIGHT selection failed: " + ex.Message); }
        }

        private static void OnSheetActivate(object sh)
        {
            if (!_enabled) return;
            try
            {
                FollowSheet(sh as Worksheet);
                Recalculate(sh as Worksheet);
            }
            catch (Exception ex) { ThisAddIn.SafeLog("SPOTLIGHT activate failed: " + ex.Message); }
        }

        private static void FollowSheet(Worksheet worksheet)
        {
            if (worksheet == null) return;
            // The key uses the workbook's FullName, so sheets with the same name in different
            // workbooks get different keys.
            string name = OwnerBookName(worksheet) + "!" + SheetName(worksheet);
            if (string.Equals(name, _lastSheetKey, StringComparison.Ordinal)) return;
            // Removing before applying keeps a revisited sheet at one rule instead of stacking
            // copies; the sheet being left keeps its rule until Disable.
            RemoveFromSheet(worksheet);
            ApplyToSheet(worksheet);
            _lastSheetKey = name;
        }

        private static void ApplyToSheet(Worksheet worksheet)
        {
            if (worksheet == null) return;
            try
            {
                // CELL("row") and CELL("col") with no reference report the active cell as of the
                // last calculation, so the rule shades every cell whose row or column matches it;
                // only cells inside UsedRange can be highlighted.
                FormatCondition condition = (FormatCondition)worksheet.UsedRange.FormatConditions.Add(
                    XlFormatConditionType.xlExpression, Type.Missing,
                    "=OR(ROW()=CELL(\"row\"),COLUMN()=CELL(\"col\"))", Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                condition.Interior.Color = SpotlightRules.ToOleColor("#FFF2CC");
            }
            catch (Exception ex) { ThisAddIn.SafeLog("SPOTLIGHT apply failed: " + ex.Message); }
        }

        private static int RemoveFromSheet(Worksheet worksheet)
        {
            if (worksheet == null) return 0;
            int removed = 0;
            try
            {
                FormatConditions conditions = worksheet.UsedRange.FormatConditions;
                // COM collections are 1-based, and deleting a condition shifts the later indexes
                // down, so the loop runs from the end to avoid skipping any.
                for (int i = conditions.Count; i >= 1; i--)
                {
                    FormatCondition condition = null;
                    try { condition = conditions[i] as FormatCondition; }
                    catch { continue; }
                    if (condition == null) continue;

                    string formula = null;
                    try { formula = condition.Formula1; }
                    catch { continue; }
                    // Conditions whose entry or formula cannot be read are skipped, and only
                    // formulas that SpotlightRules.IsSpotlightFormula accepts are deleted, so
                    // other rules stay in place.
                    if (!SpotlightRules.IsSpotlightFormula(formula)) continue;

                    try { condition.Delete(); removed++; }
                    catch (Exception ex) { ThisAddIn.SafeLog("SPOTLIGHT remove failed: " + ex.Message); }
                }
            }
            catch (Exception ex) { ThisAddIn.SafeLog("SPOTLIGHT sheet rules unavailable: " + ex.Message); }
            return removed;
        }

        private static void Recalculate(Worksheet worksheet)
        {
            if (worksheet == null) return;
            // Recalculating makes the CELL() calls in the rule pick up the newly selected cell,
            // which moves the highlight.
            try { worksheet.Calculate(); }
            catch (Exception ex) { ThisAddIn.SafeLog("SPOTLIGHT calculate failed: " + ex.Message); }
        }

        private static Worksheet ActiveSheet(Application app)
        {
            try { return app.ActiveSheet as Worksheet; }
            catch { return null; }
        }

        private static string OwnerBookName(Worksheet worksheet)
        {
            if (worksheet == null) return "";
            try
            {
                Workbook book = worksheet.Parent as Workbook;
                return book == null ? "" : (book.FullName ?? "");
            }
            catch { return ""; }
        }

        private static string SheetName(Worksheet worksheet)
        {
            if (worksheet == null) return "";
            try { return worksheet.Name ?? ""; }
            catch { return ""; }
        }
    }
}
