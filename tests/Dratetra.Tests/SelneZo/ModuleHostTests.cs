/*
 * Tests each service the add-in offers to modules through its host object, using a workbook built
 * by the Book helper. Each test builds its sheet, gets a host bound to a selection with b.Host,
 * calls one or more host methods, and checks the cells, the sheet and the returned status. Most
 * writes go into a shared undo history, which the tests step through with Book.Undo and Book.Redo,
 * or with AppAssembly.Undo directly when checking a refusal. Modal dialogs are answered from a
 * queue set up with using blocks of Answer, whose Seen list records the text each dialog showed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dratetra.Core.Common;
using Dratetra.Core.Recipe;
using Microsoft.Office.Interop.Excel;
using SelneZo;
using Xunit;

namespace Dratetra.Tests.SelneZo
{
    /// <summary>The jobs a module asks of the add-in (IDratetraHost), run through VstoModuleHost on a stand-in workbook.</summary>
    [Collection("SelneZo")]
    public class ModuleHostTests
    {
        [Fact]
        public void Context_And_Reads_ComeFromTheSelectionAndSheet()
        {
            // A1 is made bold so that the format read below has a bold cell to tell apart from a
            // plain one.
            var b = new Book().Rows("A1", new object[] { "姓名", "分数" }, new object[] { "甲", 90.0 }, new object[] { "乙", 80.0 });
            b.R("A1").Font.Bold = true;
            var host = b.Host("B2:B3");
            // The anchor is the top-left cell of the B2:B3 selection: row 2, column 2.
            Assert.Equal((2, 2), (host.AnchorRow, host.AnchorCol));
            Assert.Equal("B2:B3", host.SelectionAddress.Replace("$", ""));
            Assert.Equal(new object[,] { { 90.0 }, { 80.0 } }, host.ReadSelection());
            // ReadRange returns an array indexed from zero, so [0, 0] is the single cell A3.
            Assert.Equal("乙", host.ReadRange("Sheet1", "A3")[0, 0]);
            Assert.Equal(new[] { "Sheet1" }, host.ListSheetNames());
            Assert.Equal("A1:B3", host.GetUsedRangeAddress().Replace("$", ""));
            var f = host.GetCellFormats("A1:B1");
            Assert.True(f[0].Bold);
            Assert.Equal(("分数", false), (f[1].Text, f[1].Bold));
        }

        [Fact]
        public void WriteSelection_IsRecorded_UndoRedoRestore_AndUndoRefusesAfterAnEdit()
        {
            var b = new Book().Rows("A1", new object[] { "a", "b" }, new object[] { "c", "d" });
            var host = b.Host("A1:B2");
            // The whole 2 by 2 selection is replaced, and the write counts as one undo step: Undo
            // restores a and d, and Redo puts the new values back.
            Assert.Equal(FeatureStatus.Success, host.WriteSelection(new object[,] { { "A", "B" }, { "C", 4.0 } }).Status);
            Assert.Equal(4.0, b.V("B2"));
            Book.Undo();
            Assert.Equal(("a", "d"), (b.V("A1"), b.V("B2")));
            Book.Redo();
            Assert.Equal(("A", 4.0), (b.V("A1"), b.V("B2")));

            // A hand edit to a cell the recorded step wrote makes Undo throw rather than overwrite
            // it; the history entry stays undoable and the edit survives.
            b.R("A1").Value2 = "用户改过";
            var ex = Assert.Throws<DratetraException>(() => AppAssembly.Undo.Undo());
            Assert.Contains("历史已保留", ex.Message);
            Assert.True(AppAssembly.Undo.CanUndo);
            Assert.Equal("用户改过", b.V("A1"));
        }

        [Fact]
        public void AvoidOverwrite_InsertsRows_AndPasteToVisible_SkipsHiddenRows()
        {
            var b = new Book().Rows("A1", new object[] { "旧1" }, new object[] { "旧2" });
            var host = b.Host("A1");
            // Instead of overwriting A1, a new row is inserted, so the old values move down to A2
            // and A3.
            Assert.Equal(FeatureStatus.Success, host.WriteRangeAvoidOverwrite("A1", new object[,] { { "新" } }).Status);
            Assert.Equal(("新", "旧1", "旧2"), (b.V("A1"), b.V("A2"), b.V("A3")));
            // Two Undo calls are needed to get back the original layout.
            Book.Undo(); Book.Undo();
            Assert.Equal(("旧1", "旧2"), (b.V("A1"), b.V("A2")));
            host.WriteRangeAvoidOverwriteColored("D1", new object[,] { { "n1", "n2" } }, "#FF0000", false);
            // The coloured write records its fill too, so changing E1's colour by hand blocks the
            // undo, just as a changed value does.
            b.R("E1").Interior.Color = 0xFF0000;
            Assert.Throws<DratetraException>(() => AppAssembly.Undo.Undo());   // a recoloured cell reads as a hand edit

            // With row 2 hidden, the three values go to A1, A3 and A4, and the hidden row keeps
            // 旧2.
            b.Ws.Rows[2].Hidden = true;
            host = b.Host("A1:A4");
            var r = host.PasteToVisible(new object[,] { { "007" }, { 5.0 }, { "x" } });
            Assert.Equal(3, r.Processed);
            Assert.Equal(("007", "旧2", 5.0, "x"), (b.V("A1"), b.V("A2"), b.V("A3"), b.V("A4")));
            // "007" keeps its leading zeros because the cell is given the text format "@".
            Assert.Equal("@", b.R("A1").NumberFormat);
            Book.Undo();
            Assert.Null(b.V("A4"));
        }

        [Fact]
        public void Fill_Zebra_And_FontScript_SetFormats()
        {
            var b = new Book().Rows("A1", new object[] { 1.0, 2.0 }, new object[] { 3.0, 4.0 });
            var host = b.Host("A1");
            host.FillCells(new[] { "A1", "B2" }, "#FF0000");
            Assert.Equal((255.0, 255.0), ((double)b.R("A1").Interior.Color, (double)b.R("B2").Interior.Color));
            Book.Undo();
            Assert.NotEqual(255.0, (double)b.R("A1").Interior.Color);

            // The call adds a conditional format, and calling it again with the same arguments
            // removes it; the formula MOD(ROW()-1,2)=0 is true on rows 1, 3 and 5.
            Assert.Contains("已添加隔行填色", host.ToggleZebraFill("A1:B6", 2, true, "#DDEBF7").Message);
            FormatCondition fc = b.R("A1:B6").FormatConditions[1];
            Assert.Equal("=MOD(ROW()-1,2)=0", fc.Formula1);
            Assert.Contains("已清除", host.ToggleZebraFill("A1:B6", 2, true, "#DDEBF7").Message);
            Assert.Equal(0, b.R("A1:B6").FormatConditions.Count);
            // The banded variant with these arguments reports Failed.
            Assert.Equal(FeatureStatus.Failed, host.ToggleZebraFillBands("A1:B6", 2, 2, true, "#DDEBF7").Status);

            // The return value counts the cells changed, two in A1:B1, and 1 selects superscript.
            Assert.Equal(2, host.SetFontScript("A1:B1", 1));
            Assert.True((bool)b.R("B1").Font.Superscript);
        }

        [Fact]
        public void Structure_InsertDeleteMergeUnmerge_AreUndoable()
        {
            var b = new Book().Rows("A1", new object[] { "r1", 1.0 }, new object[] { "r2", 2.0 }, new object[] { "r3", 3.0 });
            var host = b.Host("A1:B3");
            // Two rows are inserted before row 2, so r2 moves down to A4.
            host.InsertRowsAt(new[] { 2 }, 2);
            Assert.Equal(("r1", null, "r2"), (b.V("A1"), b.V("A2"), b.V("A4")));
            Book.Undo();
            Assert.Equal("r2", b.V("A2"));
            // One row is inserted before each listed row; r2 moves to row 3, and r3, shifted
            // twice, ends up at row 5.
            host.InsertRowsAt(new[] { 2, 3 }, 1);
            Assert.Equal(("r2", "r3"), (b.V("A3"), b.V("A5")));
            // Undo, Redo and Undo again leave the insert undone.
            Book.Undo(); Book.Redo(); Book.Undo();
            Assert.Equal(("r2", "r3"), (b.V("A2"), b.V("A3")));

            // Index 1 removes r2, the second row of the A1:B3 selection, so r3 moves up to A2.
            host.DeleteRows(new[] { 1 });
            Assert.Equal("r3", b.V("A2"));
            Book.Undo();
            Assert.Equal(("r2", "r3"), (b.V("A2"), b.V("A3")));

            host.MergeCells(new[] { "A1:B1" });
            Assert.True((bool)b.R("A1:B1").MergeCells);
            Assert.Equal(new[] { "A1:B1" }, host.GetMergedAreas("A1:B3").Select(a => a.Replace("$", "")));
            // Unmerging copies the merged value into every cell of the area, so B1 also reads r1;
            // two undos reverse the unmerge and then the merge.
            host.UnmergeAndFill(new[] { "A1" });
            Assert.Equal(("r1", "r1"), (b.V("A1"), b.V("B1")));
            Book.Undo(); Book.Undo();
            Assert.Equal(("r1", 1.0), (b.V("A1"), b.V("B1")));
            Assert.False((bool)b.R("A1").MergeCells);

            var one = new Book().Rows("A1", new object[] { "x" }, new object[] { "y" });
            one.Host("A2").InsertLines(true, 1);
            // Typing into the inserted row counts as a hand edit, so the insert cannot be undone
            // and the typed value stays.
            one.R("A2").Value2 = "typed";
            Assert.Throws<DratetraException>(() => AppAssembly.Undo.Undo());
            Assert.Equal("typed", one.V("A2"));

            var cols = new Book().Rows("A1", new object[] { "a", "b", "c" });
            cols.R("A1").Interior.Color = 255;
            // Deleting column B moves c into B1; Undo brings back both the value and A1's fill
            // colour.
            cols.Host("A1:C1").DeleteColumns(new[] { 1 });
            Assert.Equal("c", cols.V("B1"));
            Book.Undo();
            Assert.Equal(("b", 255.0), (cols.V("B1"), (double)cols.R("A1").Interior.Color));
        }

        [Fact]
        public void Sheets_CreateRenameReorderDuplicateDelete()
        {
            var b = new Book().Rows("A1", new object[] { "x" });
            var host = b.Host("A1");
            // A name that already exists gets a "(2)" suffix, and creating sheets does not change
            // the active sheet.
            Assert.Equal("汇总", host.CreateSheet("汇总"));
            Assert.Equal("汇总(2)", host.CreateSheet("汇总"));
            Assert.Equal("Sheet1", host.GetActiveSheetName());
            Assert.Equal(FeatureStatus.Success, host.RenameSheets(new[] { "Sheet1" }, new[] { "明细" }).Status);
            // A reorder list that leaves out a sheet fails; only a list naming all three sheets is
            // applied.
            Assert.Equal(FeatureStatus.Failed, host.ReorderSheets(new[] { "汇总", "明细" }).Status);
            host.ReorderSheets(new[] { "汇总", "明细", "汇总(2)" });
            Assert.Equal("汇总", host.ListSheetNames()[0]);
            string copy = host.DuplicateSheet("明细", "明细副本");
            Assert.Equal("x", b.Wb.Worksheets[copy].Range["A1"].Value2);
            Assert.Equal(FeatureStatus.Success, host.DeleteSheet(copy).Status);
            Assert.DoesNotContain(copy, host.ListSheetNames());
        }

        [Fact]
        public void Workbooks_ExportRows_ReadBack_AndConvert()
        {
            var b = new Book().Rows("A1", new object[] { "编号", "金额" }, new object[] { "A01", 12.5 }, new object[] { "A02", 7.0 });
            var host = b.Host("A1");
            string dir = Path.Combine(Book.Root, "export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Rows 1 and 3 are exported, so the new workbook holds the header and the A02 row.
            string xlsx = host.ExportRowsAsWorkbook(new[] { 1, 3 }, dir, "明细");
            Assert.Equal(".xlsx", Path.GetExtension(xlsx));
            Assert.Equal(new[] { "明细" }, host.ListWorkbookSheets(xlsx));
            Assert.Equal(new object[,] { { "编号", "金额" }, { "A02", 7.0 } }, host.ReadWorkbookRange(xlsx, "A1:B2"));
            Assert.Equal(new[] { b.Wb.Name }, host.ListOpenWorkbookNames());   // the files were closed again

            // csv and xls conversions succeed, and the target format "doc" is refused.
            Assert.Equal(FeatureStatus.Success, host.ConvertWorkbookFormat(xlsx, "csv", dir).Status);
            Assert.Contains("A02,7", File.ReadAllText(Path.Combine(dir, "明细.csv")));
            Assert.Equal(FeatureStatus.Failed, host.ConvertWorkbookFormat(xlsx, "doc", dir).Status);
            Assert.Equal(FeatureStatus.Success, host.ConvertWorkbookFormat(xlsx, "xls", dir).Status);
            Assert.Equal(new[] { "明细" }, host.ListWorkbookSheets(Path.Combine(dir, "明细.xls")));   // the file holds the 97-2003 format its name says

            // The workbook is opened and edited without saving, to show that PrintWorkbook leaves
            // an already open copy and its unsaved edit alone.
            var open = b.App.Workbooks.Open(xlsx);
            open.Worksheets[1].Range["A3"].Value2 = "改";
            Assert.Equal(FeatureStatus.Success, host.PrintWorkbook(xlsx).Status);
            Assert.Equal("改", open.Worksheets[1].Range["A3"].Value2);
            Assert.Contains(open.Name, host.ListOpenWorkbookNames());   // the user's open copy and its edit stay
        }

        [Fact]
        public void Pictures_Insert_Resize_AndDeleteAsksFirst()
        {
            var b = new Book();
            string png = Path.Combine(Book.Root, "p.png");
            // A 40 by 20 PNG is written to disk so there is a real image file to insert.
            using (var bmp = new Bitmap(40, 20)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            var host = b.Host("B2");
            Assert.Equal(1, host.InsertPictures(new[] { png }, new[] { "B2" }).Processed);
            // Inserted pictures get names starting with DratetraPic_.
            Assert.StartsWith("DratetraPic_", b.Ws.Shapes.Item(1).Name);
            Assert.Equal(1, host.ResizePictures(30, 15));

            // DeleteShapes asks first: answering No deletes nothing, and answering Yes deletes the
            // picture.
            using (new Answer("No")) Assert.Equal(0, host.DeleteShapes().Processed);
            Assert.Equal(1, b.Ws.Shapes.Count);
            using (var a = new Answer("Yes")) { Assert.Equal(1, host.DeleteShapes().Processed); Assert.StartsWith("无忧办公", a.Seen[0]); }
            Assert.Equal(0, b.Ws.Shapes.Count);
        }

        [Fact]
        public void Comments_Validation_Protection()
        {
            var b = new Book().Rows("A1", new object[] { 1.0, null });
            b.R("B1").Formula = "=A1*2";
            var host = b.Host("A1");
            host.WriteComments(new[] { "A1", "B1" }, new[] { "备注", "公式" });
            Assert.Equal(new[] { "备注", "公式" }, host.ReadComments("A1:B1").Select(c => c.Text));
            Assert.Equal(2, host.DeleteComments("A1:B1"));
            Assert.Null(b.R("A1").Comment);

            // A list rule on A2:A3 with an input message; the "whole" rule below has an empty
            // formula and throws.
            host.SetDataValidation("A2:A3", "list", "男,女", null, "请选择");
            Assert.Equal(((int)XlDVType.xlValidateList, "男,女", "请选择"), (b.R("A2").Validation.Type, b.R("A2").Validation.Formula1, b.R("A3").Validation.InputMessage));
            Assert.Throws<DratetraException>(() => host.SetDataValidation("A2", "whole", "", null, null));
            // Reading Validation.Type on a cell with no rule throws COMException, which shows that
            // A2's rule is gone while A3's remains.
            host.ClearDataValidation("A1:A2");   // A1 has no rule, A2 has one: mixed
            Assert.Throws<System.Runtime.InteropServices.COMException>(() => b.R("A2").Validation.Type);
            Assert.Equal((int)XlDVType.xlValidateList, b.R("A3").Validation.Type);
            Assert.Equal(FeatureStatus.Success, host.ClearDataValidation("C1").Status);   // no rule at all

            // Only B1 holds a formula, so only one cell is counted.
            Assert.Equal(1, host.SetFormulaHidden("A1:B1", true));
            Assert.True((bool)b.R("B1").FormulaHidden);
            host.ProtectSheet("pw");
            Assert.True(b.Ws.ProtectContents);
            // Once the sheet is protected, changing the hidden flag throws; Book.Undo then takes
            // the protection off again.
            Assert.Throws<DratetraException>(() => host.SetFormulaHidden("A1:B1", false));
            Book.Undo();
            Assert.False(b.Ws.ProtectContents);
        }

        [Fact]
        public void Printing_SetsPageSetup_AndSpoolsTheSheet()
        {
            var b = new Book().Rows("A1", new object[] { "打印" });
            var host = b.Host("A1");
            host.SetPrintOptions(true, 2, true);
            var ps = b.Ws.PageSetup;
            // The three arguments come back as landscape orientation, duplex 2 and two pages per
            // sheet; a duplex value of 5 is refused.
            Assert.Equal((XlPageOrientation.xlLandscape, 2, 2), (ps.Orientation, ps.Duplex, ps.PagesPerSheet));
            Assert.Throws<DratetraException>(() => host.SetPrintOptions(false, 5, false));
            string spool = Environment.GetEnvironmentVariable("EXCEL_STANDIN_PRINT_DIR");
            int before = Directory.Exists(spool) ? Directory.GetFiles(spool).Length : 0;
            // Printing adds at least one file to the print folder named by the environment
            // variable, and the call reports 2 processed.
            Assert.Equal(2, host.PrintCurrentSheet(2).Processed);
            Assert.True(Directory.GetFiles(spool).Length > before);
        }

        [Fact]
        public void Prompts_AreAnswered_Or_Cancelled()
        {
            var host = new Book().Host("A1");
            using (new Answer("OK", "张三")) Assert.Equal("张三", host.PromptInput("姓名", "请输入姓名", ""));
            using (new Answer("取消")) Assert.Null(host.PromptInputAllowEmpty("姓名", "请输入姓名", "x"));
            // The first answer, "12a", fails the digits-only check, so the dialog is shown again,
            // and the second dialog's text includes the validation message.
            using (var a = new Answer(("确定", "12a"), ("确定", "12")))
            {
                Assert.Equal("12", host.PromptInputValidated("份数", "请输入份数", "", t => t.All(char.IsDigit) ? null : "只能输入数字"));
                Assert.Contains("只能输入数字", a.Seen[1]);
            }
            using (new Answer("#FF0000")) Assert.Equal("#FF0000", host.PickColorFromList("颜色", new[] { "#00FF00", "#FF0000" }));
            // ReportResult uses a different dialog caption for an error than for a normal result.
            using (var a = new Answer("OK")) { host.ReportResult("完成", false); Assert.StartsWith("无忧办公", a.Seen[0]); }
            using (var a = new Answer("OK")) { host.ReportResult("出错了", true); Assert.StartsWith("晴川工具站", a.Seen[0]); }
        }

        [Fact]
        public void RecipeSteps_And_ClearActiveSheet_AskFirst()
        {
            var b = new Book().Rows("A1", new object[] { "a", "b" });
            var host = b.Host("A1");
            // A Fmt step with What "bold" and Color "1" makes A1:B1 bold, the same way the fmt
            // action does.
            Assert.Equal(FeatureStatus.Success, host.ExecuteStep(new RecipeStep(StepKind.Fmt, "A1:B1", What: "bold", Color: "1")).Status);
            Assert.True((bool)b.R("A1:B1").Font.Bold);
            host.ExecuteStep(new RecipeStep(StepKind.WriteValue, "C1", Value: "新值"));
            Assert.Equal("新值", b.V("C1"));
            host.ExecuteStep(new RecipeStep(StepKind.Clear, "A1"));
            Assert.Null(b.V("A1"));

            // Cancelling the confirmation returns null and clears nothing.
            using (new Answer("Cancel")) Assert.Null(host.ClearActiveSheet());
            Assert.Equal("b", b.V("B1"));
            // After confirming, the method returns the size it cleared: one row by three columns,
            // because C1 was written above.
            using (new Answer("OK")) Assert.Equal("1 行 x 3 列", host.ClearActiveSheet());
            Assert.Null(b.V("B1"));
        }
    }
}
