/*
 * Data types for a table rebuilt from OCR output. A text box carries image-space bounds and text,
 * a merge carries an inclusive block of grid indices, and the layout gathers cell text, pixel
 * sizes, font sizes, merges, title and header row counts, styles and low-confidence cells. None of
 * them perform reconstruction; the only computation is the width, height and centre that a box
 * derives from its bounds.
 */
namespace Dratetra.OCR
{
    /// <summary>
    /// 单个文本框在 OCR 图上的包围盒（全局坐标系，origin 在图像左上角）。
    /// </summary>
    public sealed class OcrTextBox
    {
        /// <summary>
        /// A null text becomes empty. Bounds are stored as given with no ordering check, so Width
        /// and Height can come out negative.
        /// </summary>
        public OcrTextBox(double minX, double minY, double maxX, double maxY, string text)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
            Text = text ?? string.Empty;
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }
        public string Text { get; }

        internal double Width
        {
            get { return MaxX - MinX; }
        }

        internal double Height
        {
            get { return MaxY - MinY; }
        }

        /// <summary>
        /// Example: MinX 10 and MaxX 30 give CenterX 20 and Width 20.
        /// </summary>
        internal double CenterX
        {
            get { return (MinX + MaxX) * 0.5; }
        }

        internal double CenterY
        {
            get { return (MinY + MaxY) * 0.5; }
        }
    }

    /// <summary>
    /// 单次合并指令：把矩形区域 [RowStart..RowEnd] x [ColStart..ColEnd] 合并为一个单元格。
    /// 坐标为网格索引（非像素）。
    /// </summary>
    public sealed class OcrTableMerge
    {
        /// <summary>
        /// Both ends are inclusive grid indices and are stored without validation; a single 2x3
        /// block is rows 0..1 and columns 0..2.
        /// </summary>
        public OcrTableMerge(int rowStart, int rowEnd, int colStart, int colEnd)
        {
            RowStart = rowStart;
            RowEnd = rowEnd;
            ColStart = colStart;
            ColEnd = colEnd;
        }

        public int RowStart { get; }
        public int RowEnd { get; }
        public int ColStart { get; }
        public int ColEnd { get; }
    }

    /// <summary>
    /// OCR 表格布局重建结果：行列网格 + 合并单元格 + 表格/表头/低置信度样式。
    /// </summary>
    public sealed class OcrTableLayout
    {
        /// <summary>
        /// Every array starts empty rather than null, so consumers can read lengths without null
        /// checks; TitleRows and HeaderRows start at 0.
        /// </summary>
        public OcrTableLayout()
        {
            Cells = new string[0, 0];
            ColumnWidthsPx = new double[0];
            RowHeightsPx = new double[0];
            FontSizesPt = new double[0, 0];
            Merges = new OcrTableMerge[0];
            Title = "";
            Styles = new Dratetra.Core.Ocr.OcrTableStyle();
            LowConfidenceCells = new Dratetra.Core.Ocr.OcrLowConfidenceCell[0];
        }

        /// <summary>
        /// 原始单元格文本按行列排列；跨合并区域仅在主单元格 [row, col] 保留内容，
        /// 其余位置置 <c>string.Empty</c>，由合并语义继承。
        /// </summary>
        public string[,] Cells { get; set; }

        /// <summary>像素级列宽（默认为空数组）。</summary>
        public double[] ColumnWidthsPx { get; set; }

        /// <summary>像素级行高（默认为空数组）。</summary>
        public double[] RowHeightsPx { get; set; }

        /// <summary>每个单元格的字号（pt；默认为空数组）。</summary>
        public double[,] FontSizesPt { get; set; }

        /// <summary>合并语义，主单元格索引在前。</summary>
        public OcrTableMerge[] Merges { get; set; }

        /// <summary>
        /// Starts as an empty string, never null, until a caller assigns it.
        /// </summary>
        public string Title { get; set; }

        /// <summary>识别出的表格标题行数量（位于首部的独立行；0 表示未检出）。</summary>
        public int TitleRows { get; set; }

        /// <summary>识别出的表头行数量（0 表示未检出）。</summary>
        public int HeaderRows { get; set; }

        /// <summary>
        /// 识别出的表格版式样式。
        /// </summary>
        public Dratetra.Core.Ocr.OcrTableStyle Styles { get; set; }

        /// <summary>
        /// 低置信度单元格清单。
        /// </summary>
        public Dratetra.Core.Ocr.OcrLowConfidenceCell[] LowConfidenceCells { get; set; }
    }
}
