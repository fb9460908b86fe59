/*
 * Runs the OCR engine on images drawn at test time. A collection fixture points XDG_DATA_HOME at a
 * temporary folder, draws PNGs of text lines or ruled tables there, and deletes the folder
 * afterwards. The tests read those images back as lines, as a text grid or as a table layout, and
 * check the refusals for bad input files. They also call the private payload extractor through
 * reflection with hand-built zip archives. All tests share one fixture through the ocr-engine
 * collection, so they run one after another and use the same engine cache folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Dratetra.Core.Common;
using Dratetra.OCR;
using Xunit;

namespace Dratetra.Tests.Ocr
{
    /// <summary>
    /// Points LocalApplicationData (the engine cache and failure logs) at a temporary folder and
    /// holds the images the tests draw.
    /// </summary>
    public sealed class OcrHome : IDisposable
    {
        /// <summary>
        /// Saved so that Dispose can put the process-wide variable back.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public OcrHome()
        {
            Dir = Path.Combine(Path.GetTempPath(), "dratetra-ocr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
        }

        public string Dir { get; }

        /// <summary>Draws black text lines or a ruled table (rows of cells) on white.</summary>
        public string Draw(string name, string[][] rows, bool grid)
        {
            const int cellW = 220, rowH = 60;
            // Text mode uses one column three cells wide so that long lines fit. Two text lines
            // give a 700 x 160 bitmap, and a 3 x 3 grid gives 700 x 220.
            int cols = grid ? rows[0].Length : 1;
            using (var bmp = new Bitmap(40 + cols * cellW * (grid ? 1 : 3), 40 + rows.Length * rowH))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font("Droid Sans Fallback", 22))
            using (var pen = new Pen(Color.Black, 2))
            {
                g.Clear(Color.White);
                for (int r = 0; r < rows.Length; r++)
                {
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        // Text starts 15 px right of and 12 px below its cell's top-left grid
                        // corner, which is at (20 + c*220, 20 + r*60).
                        g.DrawString(rows[r][c], font, Brushes.Black, 35 + c * cellW, 32 + r * rowH);
                    }
                }

                // One loop draws both sets of lines, and each set stops at its own count. That
                // gives rows + 1 horizontal and cols + 1 vertical lines framing every cell.
                for (int i = 0; grid && i <= Math.Max(rows.Length, cols); i++)
                {
                    if (i <= rows.Length) g.DrawLine(pen, 20, 20 + i * rowH, 20 + cols * cellW, 20 + i * rowH);
                    if (i <= cols) g.DrawLine(pen, 20 + i * cellW, 20, 20 + i * cellW, 20 + rows.Length * rowH);
                }

                string path = Path.Combine(Dir, name);
                bmp.Save(path, ImageFormat.Png);
                return path;
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            // An IOException on delete is ignored so that teardown cannot fail the run.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Binding OcrHome to a collection shares one instance, and xUnit runs a collection's tests one
    /// at a time, which the process-wide variable needs.
    /// </summary>
    [CollectionDefinition("ocr-engine")]
    public sealed class OcrEngineCollection : ICollectionFixture<OcrHome>
    {
    }

    [Collection("ocr-engine")]
    public class OcrEngineTests
    {
        private static readonly string[][] Table =
        {
            new[] { "Name", "Qty", "Price" },
            new[] { "Apple", "3", "12.50" },
            new[] { "苹果", "5", "8.00" },
        };

        private readonly OcrHome _home;

        public OcrEngineTests(OcrHome home)
        {
            _home = home;
        }

        [Fact]
        public void Recognize_ReadsEnglishAndChineseLinesFromTheEmbeddedEngine()
        {
            string image = _home.Draw("lines.png", new[] { new[] { "The quick brown fox" }, new[] { "识别测试你好世界" } }, false);

            OcrTextResult result = OcrEngine.Recognize(image);

            Assert.Equal(new[] { "The quick brown fox", "识别测试你好世界" }, result.Lines);
            // AverageScore is nullable, and .Value throws if the engine returns no score.
            Assert.InRange(result.AverageScore.Value, 0.8, 1.0);
            // The engine unpacks its runtime under the redirected data folder.
            Assert.True(Directory.Exists(Path.Combine(_home.Dir, "data", "DratetraOffice", "ocr", "runtime")));
        }

        [Fact]
        public void RecognizeTable_GivesTheTextGrid()
        {
            string[,] cells = OcrEngine.RecognizeTable(_home.Draw("grid.png", Table, true));

            Assert.Equal(3, cells.GetLength(0));
            Assert.Equal(3, cells.GetLength(1));
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    // Row and column order must match the drawn table, including the Chinese cell.
                    Assert.Equal(Table[r][c], cells[r, c]);
                }
            }
        }

        [Fact]
        public void RecognizeTableLayout_GivesCellsWithSizes()
        {
            OcrTableLayout layout = OcrEngine.RecognizeTableLayout(_home.Draw("layout.png", Table, true));

            Assert.Equal("Apple", layout.Cells[1, 0]);
            Assert.Equal("8.00", layout.Cells[2, 2]);
            Assert.Equal(3, layout.ColumnWidthsPx.Length);
            Assert.Equal(3, layout.RowHeightsPx.Length);
            Assert.Equal(3, layout.FontSizesPt.GetLength(1));
            // The drawn columns are 220 px wide, so each measured width must land between 150 and
            // 260.
            Assert.All(layout.ColumnWidthsPx, w => Assert.InRange(w, 150, 260));
            // No cells are merged in the drawn grid.
            Assert.Empty(layout.Merges);
        }

        [Fact]
        public void Recognize_RejectsMissingBlankAndNonImageFiles()
        {
            string text = Path.Combine(_home.Dir, "note.png");
            File.WriteAllText(text, "not an image");

            // A blank path, a missing file and a text file with an image extension each give their
            // own message.
            Assert.Equal("没有选择图片。", Assert.Throws<DratetraException>(() => OcrEngine.Recognize(" ")).Message);
            Assert.Equal("找不到图片文件。", Assert.Throws<DratetraException>(() => OcrEngine.Recognize(Path.Combine(_home.Dir, "none.png"))).Message);
            Assert.StartsWith("无法识别图片格式", Assert.Throws<DratetraException>(() => OcrEngine.RecognizeTableLayout(text)).Message);
        }

        [Theory]
        [InlineData("models/a.onnx", "abc", "OCR 引擎载荷校验失败（models/a.onnx），请重新安装插件。")]
        [InlineData("models/../a.onnx", "abc", "OCR 引擎载荷清单损坏，请重新安装插件。")]
        [InlineData("/models/a.onnx", "abc", "OCR 引擎载荷清单损坏，请重新安装插件。")]
        public void Payload_RejectsHashMismatchAndBadPathsAndLeavesNoDirectory(string path, string content, string message)
        {
            // The manifest claims the right size but a hash of zeros.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // The manifest holds a header line, then one path|size|hash line per entry.
                Write(archive, "manifest", "DRATETRA-OCR-PAYLOAD/1\n" + path + "|" + content.Length + "|" + new string('0', 64) + "\n");
                // The leading slash is trimmed only from the entry name, so the manifest still
                // carries the absolute path that the extractor must refuse.
                Write(archive, path.TrimStart('/'), content);
            }

            zip.Position = 0;
            // root sits one level below a fresh folder, so the test can check afterwards that this
            // folder stays empty.
            string root = Path.Combine(_home.Dir, "payload-" + Guid.NewGuid().ToString("N"), "v");
            // ExtractPayload is private and static, so the test reaches it through reflection.
            MethodInfo extract = typeof(OcrEngine).Assembly.GetType("Dratetra.OCR.OcrRuntime")
                .GetMethod("ExtractPayload", BindingFlags.NonPublic | BindingFlags.Static);

            // Reflection wraps the thrown exception in TargetInvocationException; the exception
            // the extractor threw is its InnerException.
            var ex = Assert.Throws<TargetInvocationException>(() => extract.Invoke(null, new object[] { zip, root, new string('1', 64) }));

            Assert.Equal(message, Assert.IsType<DratetraException>(ex.InnerException).Message);
            // After refusing the payload, the extractor must leave nothing behind, not even root.
            Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(root)));
        }

        private static void Write(ZipArchive archive, string name, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (Stream s = archive.CreateEntry(name).Open())
            {
                s.Write(data, 0, data.Length);
            }
        }
    }
}
