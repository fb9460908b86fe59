/*
 * Defines what a spreadsheet host offers to features and recipe steps. It exposes the current
 * anchor cell, selection and invoked feature id, and methods to read and write cells, ranges,
 * sheets and other workbooks. It also covers prompts, file, folder and color pickers, and
 * formatting, validation, pictures, comments, protection and printing. Most mutating calls return
 * a FeatureResult. SetFormulaHidden, SetFontScript, ResizePictures and DeleteComments return an
 * int, while ClearActiveSheet, CreateSheet, DuplicateSheet and ExportRowsAsWorkbook return a
 * string.
 */
using Dratetra.Core.Common;
using Dratetra.Core.Recipe;

namespace Dratetra.Core.Abstractions
{
    public interface IDratetraHost
    {
        int AnchorRow { get; }

        int AnchorCol { get; }

        string SelectionAddress { get; }

        string InvokedFeatureId { get; }

        /// <summary>
        /// Runs one RecipeStep through the host and hands back its FeatureResult, so a recipe can
        /// be driven step by step.
        /// </summary>
        FeatureResult ExecuteStep(RecipeStep step);

        /// <summary>
        /// Writes one string at a row and column offset and returns nothing, unlike the range
        /// writers below, which return a FeatureResult.
        /// </summary>
        void WriteCell(int rowOffset, int colOffset, string value);

        string ClearActiveSheet();

        void ReportResult(string message, bool isError);

        /// <summary>
        /// Returns the selection as a two-dimensional grid, the same shape WriteSelection takes
        /// back.
        /// </summary>
        object[,] ReadSelection();

        FeatureResult WriteSelection(object[,] output);

        FeatureResult WriteRange(string a1Address, object[,] output);

        FeatureResult WriteRangeOnSheet(string sheetName, string a1Address, object[,] output);

        /// <summary>
        /// Each AvoidOverwrite variant adds to the one before: the directed form adds an
        /// insertColumns flag, and the colored form adds a fill color as well.
        /// </summary>
        FeatureResult WriteRangeAvoidOverwrite(string a1Address, object[,] output);

        FeatureResult WriteRangeAvoidOverwriteDirected(string a1Address, object[,] output, bool insertColumns);

        FeatureResult WriteRangeAvoidOverwriteColored(string a1Address, object[,] output, string color, bool insertColumns);

        string PromptInput(string title, string prompt, string defaultValue);

        string PromptPassword(string title, string prompt);

        string PromptInputAllowEmpty(string title, string prompt, string defaultValue);

        /// <summary>
        /// Unlike PromptInput, this form takes a callback that maps the entered text to a string,
        /// so callers supply their own check.
        /// </summary>
        string PromptInputValidated(string title, string prompt, string defaultValue, System.Func<string, string> validate);

        FeatureResult InsertLines(bool isRows, int count);

        /// <summary>
        /// Adds an after flag to InsertLines; isRows still chooses rows or columns, and count is
        /// the number of lines to insert.
        /// </summary>
        FeatureResult InsertLinesDirected(bool isRows, int count, bool after);

        FeatureResult MergeCells(string[] a1List);

        FeatureResult UnmergeAndFill(string[] a1List);

        FeatureResult SelectCells(string[] a1List);

        string[] ListSheetNames();

        object[,] ReadRange(string sheetName, string a1Address);

        string[] PickWorkbookFiles();

        object[,] ReadWorkbookRange(string filePath, string a1Address);

        /// <summary>
        /// Takes offsets, while InsertRowsAt below takes 1-based row numbers; keep the two
        /// conventions apart when mixing them.
        /// </summary>
        FeatureResult DeleteRows(int[] rowOffsets);

        FeatureResult InsertRowsAt(int[] firstRows1Based, int count);

        FeatureResult WriteFormulas(string a1Address, string[,] formulas);

        /// <summary>
        /// Has the same signature as WriteFormulas; only the name marks the array-formula form.
        /// </summary>
        FeatureResult WriteArrayFormulas(string a1Address, string[,] formulas);

        FeatureResult FillCells(string[] a1Addresses, string color);

        /// <summary>
        /// Takes parallel arrays, one color per address, whereas FillCells applies one color to
        /// every address.
        /// </summary>
        FeatureResult FillCellsColored(string sheetName, string[] a1Addresses, string[] colors);

        string[] ListWorkbookSheets(string filePath);

        /// <summary>
        /// Overload of the earlier ReadWorkbookRange that also names the sheet inside the file.
        /// </summary>
        object[,] ReadWorkbookRange(string filePath, string sheetName, string a1Address);

        string GetActiveSheetName();

        string GetUsedRangeAddress();

        string GetSheetUsedRangeAddress(string sheetName);

        string CreateSheet(string suggestedName);

        /// <summary>
        /// 将指定行（1 起始）复制到目标 sheet，以 targetRow1Based 作为起始行。
        /// </summary>
        FeatureResult CopyRowsToSheet(int[] sourceRows1Based, string targetSheetName, int targetRow1Based);

        FeatureResult CopyColumnWidthsToSheet(int columnCount, string targetSheetName);

        FeatureResult DeleteSheet(string sheetName);

        string GetActiveWorkbookFullName();

        string PickFolder(string title);

        string ExportRowsAsWorkbook(int[] sourceRows1Based, string folderPath, string fileNameBase);

        FeatureResult ConvertWorkbookFormat(string filePath, string targetFormat, string outputFolder);

        string[] PickOpenFiles(string title, string filter);

        FeatureResult InsertPictures(string[] filePaths, string[] anchorCells);

        FeatureResult PrintWorkbook(string filePath);

        /// <summary>
        /// Returns an int rather than a FeatureResult.
        /// </summary>
        int SetFormulaHidden(string a1Range, bool hidden);

        FeatureResult ProtectSheet(string password);

        FeatureResult UnprotectSheet(string password);

        /// <summary>
        /// ToggleZebraFillBands further down adds a band argument to the same parameters.
        /// </summary>
        FeatureResult ToggleZebraFill(string a1Range, int step, bool byRow, string color);

        string PickColor(string title, string defaultHex);

        string PickColorFromList(string title, string[] colors);

        /// <summary>按给定顺序重排 sheet。</summary>
        FeatureResult ReorderSheets(string[] orderedNames);

        /// <summary>按 1:1 对应关系重命名 sheet。</summary>
        FeatureResult RenameSheets(string[] oldNames, string[] newNames);

        /// <summary>激活指定工作簿与 sheet。</summary>
        FeatureResult Activate(string workbookName, string sheetName);

        string[] ListOpenWorkbookNames();

        SheetState[] GetSheetStates();

        /// <summary>
        /// Like DeleteRows, this takes offsets, while InsertColumnsAt takes 1-based column numbers.
        /// </summary>
        FeatureResult DeleteColumns(int[] colOffsets);

        /// <summary>删除活动 sheet 上的全部图形/图片。</summary>
        FeatureResult DeleteShapes();

        FeatureResult InsertColumnsAt(int[] firstCols1Based, int count);

        FeatureResult SetDataValidation(string a1Range, string kind, string formula1, string formula2, string message);

        /// <summary>
        /// Has the same parameters as SetDataValidation.
        /// </summary>
        FeatureResult SetDataValidationEx(string a1Range, string kind, string formula1, string formula2, string message);

        FeatureResult ClearDataValidation(string a1Range);

        FeatureResult InsertFormControls(string kind, string[] anchorCells);

        CellFormatInfo[] GetCellFormats(string a1Range);

        string[] GetMergedAreas(string a1Range);

        int SetFontScript(string a1Range, int script);

        FeatureResult SetWorkbookPassword(string filePath, string password, bool remove);

        string DuplicateSheet(string sourceSheetName, string newSheetName);

        FeatureResult ExportPictures(string folderPath);

        FeatureResult AddWatermark(string text, int fontSize, string color);

        int ResizePictures(int width, int height);

        /// <summary>
        /// Takes parallel arrays, pairing each file path with the anchor cell at the same index, in
        /// the same way as InsertPictures.
        /// </summary>
        FeatureResult AddPictureComments(string[] filePaths, string[] anchorCells);

        CommentInfo[] ReadComments(string a1Range);

        FeatureResult WriteComments(string[] addresses, string[] texts);

        int DeleteComments(string a1Range);

        FeatureResult PasteToVisible(object[,] values);

        FeatureResult SetPrintOptions(bool duplex, int pagesPerSheet, bool landscape);

        /// <summary>
        /// Takes ints for duplex mode and orientation where SetPrintOptions takes bools.
        /// </summary>
        FeatureResult SetPrintOptionsEx(int duplexMode, int pagesPerSheet, int orientation);

        FeatureResult PrintCurrentSheet(int copies);

        FeatureResult ToggleZebraFillBands(string a1Range, int step, int band, bool byRow, string color);

        /// <summary>
        /// Widths and heights are in pixels, and font sizes are in points as a row-by-column grid
        /// for the range on the named sheet.
        /// </summary>
        FeatureResult FormatOcrTable(
            string sheetName,
            string a1Range,
            double[] columnWidthsPx,
            double[] rowHeightsPx,
            double[,] fontSizesPt);
    }
}
