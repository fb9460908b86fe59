// Stand-in for WPS 演示 automation (KWPP.Application): records presentations, slides and shapes, and saves them as a text listing.
using System.Collections.Generic;
using System.IO;

namespace WpsStandIn.Kwpp
{
    /// <summary>
    /// Builds an in-memory presentation tree whose Part objects remember only the properties that
    /// were set. Presentations.Add makes a presentation, and Slides.Add and the Shapes methods fill
    /// it. Saving walks slides and shapes in order, writing one line per slide and indented lines
    /// per shape, text and character run.
    /// </summary>
    public sealed class Application : App
    {
        public int WindowState { get => Get(1); set => Set(value); }
        public Presentations Presentations { get; } = new Presentations();
        public DocumentWindow ActiveWindow { get; } = new DocumentWindow();
    }

    public sealed class DocumentWindow : Part
    {
        public int WindowState { get => Get(1); set => Set(value); }
        public View View { get; } = new View();
    }

    public sealed class View : Part
    {
        public void GotoSlide(int index) => Set(index, "Slide");
    }

    public sealed class Presentations
    {
        internal readonly List<Presentation> Items = new List<Presentation>();
        public int Count => Items.Count;

        /// <summary>
        /// The withWindow argument is ignored in this stub, while the real WPS call uses it to
        /// decide whether the presentation opens in a window.
        /// </summary>
        public Presentation Add(bool withWindow)
        {
            var p = new Presentation(this);
            Items.Add(p);
            return p;
        }
    }

    public sealed class Presentation : Part
    {
        private readonly Presentations _owner;
        internal Presentation(Presentations owner) { _owner = owner; }

        public PageSetup PageSetup { get; } = new PageSetup();
        public Slides Slides { get; } = new Slides();
        public bool Saved { get => Get(false); set => Set(value); }
        public void Close() => _owner.Items.Remove(this);
        public void SaveAs(string path) => SaveAs(path, 24);
        /// <summary>
        /// Any format other than 32 is labelled pptx here, and the content is the text listing
        /// either way, whereas the real WPS call writes the file type the number names.
        /// </summary>
        public void SaveAs(string path, int format) => WpsApps.Write(path, "presentation", format == 32 ? "pdf" : "pptx", Listing());
        public void ExportAsFixedFormat(string path, int type) => WpsApps.Write(path, "presentation", type == 2 ? "pdf" : "xps", Listing());

        private IEnumerable<string> Listing()
        {
            yield return "page " + PageSetup.Describe();
            for (int i = 0; i < Slides.Items.Count; i++)
            {
                yield return "slide " + (i + 1) + " layout=" + Slides.Items[i].Layout;
                foreach (var shape in Slides.Items[i].Shapes.Items)
                    foreach (var line in shape.Listing()) yield return "  " + line;
            }
        }
    }

    public sealed class PageSetup : Part
    {
        public double SlideWidth { get => Get(720.0); set => Set(value); }
        public double SlideHeight { get => Get(540.0); set => Set(value); }
    }

    public sealed class Slides
    {
        internal readonly List<Slide> Items = new List<Slide>();
        public int Count => Items.Count;

        public Slide Add(int index, int layout)
        {
            var slide = new Slide { Layout = layout };
            Items.Insert(index - 1, slide);
            return slide;
        }
    }

    public sealed class Slide
    {
        internal int Layout;
        public Shapes Shapes { get; } = new Shapes();
    }

    public sealed class Shapes
    {
        internal readonly List<Shape> Items = new List<Shape>();

        /// <summary>
        /// The orientation argument is ignored in this stub; the real WPS call uses it for the text
        /// direction.
        /// </summary>
        public Shape AddTextbox(int orientation, double left, double top, double width, double height) => Add("textbox", left, top, width, height);
        public Shape AddShape(int type, double left, double top, double width, double height)
            => Add(type == 1 ? "rect" : type == 5 ? "roundrect" : type == 9 ? "oval" : "autoshape" + type, left, top, width, height);
        public Shape AddLine(double x1, double y1, double x2, double y2) => Add("line", x1, y1, x2 - x1, y2 - y1);

        public Shape AddPicture(string file, bool linkToFile, bool saveWithDocument, double left, double top, double width, double height)
        {
            if (!File.Exists(file)) throw new FileNotFoundException("picture not found", file);
            return Add("picture " + file, left, top, width, height);
        }

        private Shape Add(string kind, double left, double top, double width, double height)
        {
            var shape = new Shape(kind) { Left = left, Top = top, Width = width, Height = height };
            Items.Add(shape);
            return shape;
        }
    }

    public sealed class Shape : Part
    {
        private readonly string _kind;
        internal Shape(string kind) { _kind = kind; }

        public double Left { get => Get(0.0); set => Set(value); }
        public double Top { get => Get(0.0); set => Set(value); }
        public double Width { get => Get(0.0); set => Set(value); }
        public double Height { get => Get(0.0); set => Set(value); }
        public TextFrame TextFrame { get; } = new TextFrame();
        public FillFormat Fill { get; } = new FillFormat();
        public LineFormat Line { get; } = new LineFormat();

        internal IEnumerable<string> Listing()
        {
            yield return Join(_kind, Describe(), Fill.ForeColor.Describe("fill."), Fill.Describe("fill."), Line.ForeColor.Describe("line."), Line.Describe("line."));
            var text = TextFrame.TextRange;
            if (text.Props.Count > 0)
                yield return Join("  text", text.Describe(), text.Font.Describe("font."), text.Font.Color.Describe("font."),
                    text.ParagraphFormat.Describe("para."), TextFrame.Describe("frame."));
            foreach (var run in TextFrame.Runs)
                yield return Join("  chars", run.Describe(), run.Font.Describe("font."), run.Font.Color.Describe("font."));
        }
    }

    public sealed class TextFrame : Part
    {
        internal readonly List<TextRange> Runs = new List<TextRange>();

        public bool WordWrap { get => Get(false); set => Set(value); }
        public double MarginLeft { get => Get(7.2); set => Set(value); }
        public double MarginRight { get => Get(7.2); set => Set(value); }
        public double MarginTop { get => Get(3.6); set => Set(value); }
        public double MarginBottom { get => Get(3.6); set => Set(value); }
        public int AutoSize { get => Get(1); set => Set(value); }
        public int VerticalAnchor { get => Get(1); set => Set(value); }
        public TextRange TextRange { get; } = new TextRange();

        // 1-based character run of the frame's text, formatted on its own.
        public TextRange Characters(int start, int length)
        {
            var run = new TextRange();
            run.Props["Start"] = start;
            run.Props["Length"] = length;
            Runs.Add(run);
            return run;
        }
    }

    public sealed class TextRange : Part
    {
        public string Text { get => Get(""); set => Set(value); }
        public Font Font { get; } = new Font();
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();
    }

    public sealed class Font : Part
    {
        public string Name { get => Get(""); set => Set(value); }
        public double Size { get => Get(18.0); set => Set(value); }
        public bool Bold { get => Get(false); set => Set(value); }
        public ColorFormat Color { get; } = new ColorFormat();
    }

    public sealed class ColorFormat : Part
    {
        public int RGB { get => Get(0); set => Set(value); }
    }

    public sealed class ParagraphFormat : Part
    {
        public int Alignment { get => Get(1); set => Set(value); }
    }

    public sealed class FillFormat : Part
    {
        public ColorFormat ForeColor { get; } = new ColorFormat();
        public int Visible { get => Get(-1); set => Set(value); }
    }

    public sealed class LineFormat : Part
    {
        public ColorFormat ForeColor { get; } = new ColorFormat();
        public double Weight { get => Get(0.75); set => Set(value); }
        public int Visible { get => Get(-1); set => Set(value); }
    }
}
