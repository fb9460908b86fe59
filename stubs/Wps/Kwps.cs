// Stand-in for WPS 文字 automation (KWPS.Application): records the paragraphs and tables typed into documents, and saves them as a text listing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace WpsStandIn.Kwps
{
    /// <summary>
    /// Builds documents as a list of paragraphs and tables. Text typed through the newest
    /// document's Selection becomes a Paragraph on TypeParagraph, and Tables.Add appends a table.
    /// Saving writes an estimated page count followed by each body item in order.
    /// </summary>
    public sealed class Application : App
    {
        public Documents Documents { get; } = new Documents();
        // The selection of the newest document; typing always happens at its end.
        public Selection Selection => Documents.Items.Last().Selection;
    }

    public sealed class Documents : Collection<Document> { }

    public sealed class Document
    {
        // A4 with 72 pt top/bottom and 90 pt side margins; lines are 1.5 × the font size.
        private const double PageHeight = 842 - 2 * 72, TextWidth = 595 - 2 * 90;
        internal readonly List<object> Body = new List<object>();
        internal readonly Selection Selection;

        public Document()
        {
            Selection = new Selection(this);
            Tables = new Tables(this);
        }

        public Tables Tables { get; }
        public void SaveAs(string path, int format) => WpsApps.Write(path, "document", format == 17 ? "pdf" : format == 16 ? "docx" : "format " + format, Listing());
        /// <summary>
        /// Format 17 gives pdf and any other number gives xps here, and the file is the text
        /// listing either way, unlike the real WPS export.
        /// </summary>
        public void ExportAsFixedFormat(string path, int format) => WpsApps.Write(path, "document", format == 17 ? "pdf" : "xps", Listing());

        // Only wdStatisticPages (2): pages estimated from the text's line count at its font size.
        public int ComputeStatistics(int statistic)
        {
            if (statistic != 2) throw new NotSupportedException("stand-in counts pages only");
            double height = Body.Sum(item => item is Paragraph p ? Lines(p.Text, p.Size, TextWidth) * p.Size * 1.5
                : ((Table)item).Cells.Sum(row => row.Max(c => Lines(c.Text, c.Font.Size, TextWidth / row.Length)) * 10.5 * 1.5 + 4));
            return Math.Max(1, (int)Math.Ceiling(height / PageHeight));
        }

        private static int Lines(string text, double size, double width)
        {
            return Math.Max(1, (int)Math.Ceiling(text.Length * size / width));
        }

        private IEnumerable<string> Listing()
        {
            yield return "pages " + ComputeStatistics(2);
            foreach (var item in Body)
            {
                if (item is Paragraph p) { yield return "paragraph " + p.Format + " " + Part.Format("", p.Text); continue; }
                var t = (Table)item;
                yield return Part.Join("table " + t.Cells.Length + "x" + t.Cells[0].Length, t.Borders.Describe("borders."));
                for (int r = 0; r < t.Cells.Length; r++)
                {
                    yield return "  row " + (r + 1) + ": " + string.Join(" | ", t.Cells[r].Select(c => Part.Format("", c.Text)));
                    foreach (var c in t.Cells[r].Where(c => c.Font.Props.Count + c.Shading.Props.Count > 0))
                        yield return Part.Join("    cell " + Part.Format("", c.Text), c.Font.Describe("font."), c.Shading.Describe("shading."));
                }
            }
        }
    }

    internal sealed class Paragraph
    {
        internal string Text, Format;
        internal double Size;
    }

    public sealed class Selection
    {
        private readonly Document _doc;
        private string _typed = "";
        internal Selection(Document doc) { _doc = doc; }

        public Font Font { get; } = new Font(10.5);
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();
        // An insertion point at the end of the document.
        public Range Range => new Range();
        public void TypeText(string text) => _typed += text;

        // Ends the paragraph with the selection's current font and alignment.
        public void TypeParagraph()
        {
            _doc.Body.Add(new Paragraph { Text = _typed, Size = Font.Size, Format = Part.Join(Font.Describe("font."), ParagraphFormat.Describe("para.")) });
            _typed = "";
        }

        // The selection is always at the end of the story, so it moves nowhere.
        public int EndKey(int unit) => 0;
    }

    public sealed class Tables
    {
        private readonly Document _doc;
        internal Tables(Document doc) { _doc = doc; }

        /// <summary>
        /// The range is ignored in this stub and the table always goes to the end of the body; the
        /// real WPS call places it at that range.
        /// </summary>
        public Table Add(object range, int numRows, int numColumns)
        {
            var table = new Table(numRows, numColumns);
            _doc.Body.Add(table);
            return table;
        }
    }

    public sealed class Table
    {
        internal readonly Range[][] Cells;

        internal Table(int rows, int columns)
        {
            Cells = Enumerable.Range(0, rows).Select(_ => Enumerable.Range(0, columns).Select(__ => new Range()).ToArray()).ToArray();
        }

        public Borders Borders { get; } = new Borders();
        public Cell Cell(int row, int column) => new Cell(Cells[row - 1][column - 1]);
    }

    public sealed class Cell
    {
        internal Cell(Range range) { Range = range; }
        public Range Range { get; }
    }

    public sealed class Range
    {
        public string Text { get; set; } = "";
        public Font Font { get; } = new Font(10.5);
        public Shading Shading { get; } = new Shading();
    }

    public sealed class ParagraphFormat : Part
    {
        public int Alignment { get => Get(0); set => Set(value); }
    }

    public sealed class Shading : Part
    {
        public int BackgroundPatternColor { get => Get(-16777216); set => Set(value); }
    }

    public sealed class Borders : Part
    {
        public int Enable { get => Get(0); set => Set(value); }
    }
}
