/*
 * Checks the OCR output writers on fixed inputs. These cover text and docx files saved beside a
 * source image, docx tables with merged cells, and a parsed document plan written as docx. They
 * also cover the plan adapter, which turns a table plan into a layout and style JSON, and the font
 * fitter. Each test gets its own temporary folder, created in the constructor and deleted in
 * Dispose. Docx results are checked by reading word/document.xml out of the zip package.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Dratetra.Core.Ocr;
using Dratetra.OCR;
using Xunit;

namespace Dratetra.Tests.Ocr
{
    public class OcrWriterTests : IDisposable
    {
        /// <summary>
        /// The merge runs from column 2 back to column 0, and the header fill holds an escaped
        /// quote. The adapter must therefore order the merge and keep the escaping.
        /// </summary>
        private const string PlanJson = "{\"doc_type\":\"table\",\"title\":\"Q&A 表\",\"table\":{\"title_rows\":1,\"header_rows\":1,"
            + "\"columns\":[{\"index\":0,\"width_ratio\":0.25,\"align\":\"left\",\"type\":\"text\"},{\"index\":1,\"align\":\"right\",\"type\":\"number\"}],"
            + "\"cells\":[[\"季度\",\"\",\"\"],[\"A\",\"1\",\"2\"]],\"merges\":[{\"r1\":0,\"c1\":2,\"r2\":0,\"c2\":0}],"
            + "\"style\":{\"font_size_pt\":12,\"header_fill\":\"#EEE\\\"x\"}}}";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dratetra-ocrw-" + Guid.NewGuid().ToString("N"));

        public OcrWriterTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void TextFileWriter_NumbersNamesAndWritesBomCrlf()
        {
            string image = Path.Combine(_dir, "scan.png");

            string first = OcrTextFileWriter.Save(new[] { "第一行", null, "end" }, image);
            // The second save finds scan.txt already taken and adds " (2)".
            string second = OcrTextFileWriter.Save(new[] { "x" }, image);

            Assert.Equal(Path.Combine(_dir, "scan.txt"), first);
            Assert.Equal(Path.Combine(_dir, "scan (2).txt"), second);
            byte[] bytes = File.ReadAllBytes(first);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
            // The null line becomes an empty line, and lines are joined with CRLF with no trailing
            // break.
            Assert.Equal("第一行\r\n\r\nend", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }

        [Fact]
        public void DocxWriter_SavesLinesBesideTheImageWithEscaping()
        {
            string image = Path.Combine(_dir, "page.jpg");
            // Occupying page.docx forces the writer to pick the numbered name.
            File.WriteAllText(Path.Combine(_dir, "page.docx"), "taken");

            string path = OcrDocxWriter.Save(OcrDocxWriter.BuildParagraphs(new[] { "a < b & c", "第二行" }), image);

            Assert.Equal(Path.Combine(_dir, "page (2).docx"), path);
            string xml = DocumentXml(File.ReadAllBytes(path));
            Assert.Contains(">a &lt; b &amp; c</w:t>", xml);
            Assert.Contains(">第二行</w:t>", xml);
        }

        [Fact]
        public void DocxWriter_TableSpansMergedCells()
        {
            var layout = new OcrTableLayout
            {
                Cells = new[,] { { "标题", "" }, { "a", "b" } },
                ColumnWidthsPx = new double[] { 100, 100 },
                RowHeightsPx = new double[] { 30, 30 },
                FontSizesPt = new double[,] { { 14, 14 }, { 11, 11 } },
                Merges = new[] { new OcrTableMerge(0, 0, 0, 1) },
            };

            string xml = DocumentXml(OcrDocxWriter.BuildTable(layout));

            // Merge (0,0,0,1) spans both columns of row 0, so row 0 has one cell with gridSpan 2
            // and the table has 3 cells rather than 4.
            Assert.Contains("<w:gridSpan w:val=\"2\"/>", xml);
            Assert.Contains(">标题</w:t>", xml);
            Assert.Contains("w:orient=\"landscape\"", xml);
            Assert.Equal(3, Count(xml, "<w:tc>"));
        }

        [Fact]
        public void DocxWriter_DocumentPlanWritesTitleBlocksAndAddsExtension()
        {
            OcrDocPlan plan = OcrDocPlan.Parse("{\"doc_type\":\"document\",\"title\":\"通知\",\"blocks\":["
                + "{\"type\":\"heading\",\"level\":1,\"text\":\"一、事项\"},{\"type\":\"list\",\"items\":[\"甲\",\"乙\"]},"
                + "{\"type\":\"table\",\"cells\":[[\"x\",\"y\"]]},{\"type\":\"paragraph\",\"text\":\"正文\"}]}");

            // The path is given without an extension; the writer adds .docx.
            string path = OcrDocxWriter.SaveDocument(plan, Path.Combine(_dir, "notice"), OcrDocumentLayout.Government);

            Assert.Equal(Path.Combine(_dir, "notice.docx"), path);
            string xml = DocumentXml(File.ReadAllBytes(path));
            foreach (string text in new[] { "通知", "一、事项", "甲", "乙", "正文" })
            {
                Assert.Contains(text, xml);
            }

            Assert.Contains("<w:tbl>", xml);
            // A document with an embedded table stays portrait.
            Assert.DoesNotContain("landscape", xml);
        }

        [Fact]
        public void DocPlanAdapter_BuildsLayoutAndStyleJson()
        {
            OcrDocPlan plan = OcrDocPlan.Parse(PlanJson);

            OcrTableLayout layout = OcrDocPlanAdapter.ToLayout(plan);
            string style = OcrDocPlanAdapter.ToStyleJson(plan);

            Assert.Equal("Q&A 表", layout.Title);
            // The first column follows its width_ratio. The two columns with no ratio come out at
            // 200 px each.
            Assert.Equal(new double[] { 150, 200, 200 }, layout.ColumnWidthsPx);
            Assert.Equal(new double[] { 24, 24 }, layout.RowHeightsPx);
            // The title row gets 16 pt, above the plan's 12 pt body size.
            Assert.Equal(16, layout.FontSizesPt[0, 1]);
            Assert.Equal(12, layout.FontSizesPt[1, 1]);
            OcrTableMerge merge = Assert.Single(layout.Merges);
            // The reversed merge (c1 2, c2 0) is normalised to columns 0 to 2.
            Assert.Equal(new[] { 0, 0, 0, 2 }, new[] { merge.RowStart, merge.RowEnd, merge.ColStart, merge.ColEnd });
            // The escaped quote in header_fill stays escaped in the style JSON.
            Assert.Contains("\"header_fill\":\"#EEE\\\"x\"", style);
            Assert.Contains("\"title_rows\":1,\"header_rows\":1", style);
            // Per-column aligns and types are joined with "|" in column order.
            Assert.Contains("\"column_aligns\":\"left|right\",\"column_types\":\"text|number\"", style);
        }

        [Fact]
        public void FontFitter_ShrinksToTheCellAndJoinsLabelLines()
        {
            // Two rows with column widths of 100 and 40 px and row heights of 30 px; cell [1,1] is
            // its own one-cell merge.
            double[,] fitted = OcrFontFitter.Fit(
                new[,] { { "测试文本\n测试", "" }, { "AB", "wide label text" } },
                new[] { new OcrTableMerge(1, 1, 1, 1) },
                new double[] { 100, 40 },
                new double[] { 30, 30 },
                new double[,] { { 11, 11 }, { 11, 30 } });

            // Two CJK lines in a 30 px row shrink from 11 to 9 pt, while the empty cell and the
            // short "AB" keep 11. "wide label text" in a 40 px column drops from 30 to 6 pt.
            Assert.Equal(9, fitted[0, 0]);
            Assert.Equal(11, fitted[0, 1]);
            Assert.Equal(11, fitted[1, 0]);
            Assert.Equal(6, fitted[1, 1]);
            // The boxes are given out of order and come back grouped into lines from the top down,
            // each read left to right. Here the top pieces join with no space and the first one's
            // trailing space is dropped, while the bottom pieces join with one space.
            Assert.Equal("线路一段\nAB 12", OcrFontFitter.JoinLabelLines(new[]
            {
                new OcrTextBox(0, 30, 20, 50, "AB"), new OcrTextBox(30, 30, 50, 50, "12"),
                new OcrTextBox(30, 0, 60, 20, "一段"), new OcrTextBox(0, 0, 25, 20, "线路 "),
            }));
        }

        private static string DocumentXml(byte[] docx)
        {
            using (var archive = new ZipArchive(new MemoryStream(docx)))
            using (var reader = new StreamReader(archive.GetEntry("word/document.xml").Open()))
            {
                return reader.ReadToEnd();
            }
        }

        private static int Count(string text, string part)
        {
            int n = 0;
            // Restarting the search at i + 1 also counts overlapping matches.
            for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + 1, StringComparison.Ordinal))
            {
                n++;
            }

            return n;
        }
    }
}
