// Stand-in for Excel's drawing layer: shapes, pictures (their real image bytes), form controls, comment fills and the chart used to export a picture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class ColorFormat
    {
        public int RGB { get; set; }
    }

    public class FillFormat
    {
        private readonly Shape _owner;
        internal FillFormat(Shape owner) { _owner = owner; }
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public ColorFormat ForeColor { get; } = new ColorFormat { RGB = 0xFFFFFF };
        public float Transparency { get; set; }

        public void UserPicture(string PictureFile)
        {
            _owner.Picture = Shape.LoadImage(PictureFile);
            _owner.PictureSink?.Invoke(PictureFile);
        }
    }

    public class LineFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
    }

    public class Shape
    {
        private readonly Worksheet _sheet;
        private float _w, _h;
        internal byte[] Picture;
        internal Action<string> PictureSink;
        internal string Text;

        internal Shape(Worksheet sheet, string name, MsoShapeType type)
        {
            _sheet = sheet; Name = name; Type = type;
            Fill = new FillFormat(this);
        }

        public string Name { get; set; }
        public MsoShapeType Type { get; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Rotation { get; set; }
        public MsoTriState LockAspectRatio { get; set; } = MsoTriState.msoTrue;
        public FillFormat Fill { get; }
        public LineFormat Line { get; } = new LineFormat();

        public float Width
        {
            get => _w;
            set { if (value < 0) throw Com.Fail("宽度不能为负"); if (LockAspectRatio == MsoTriState.msoTrue && _w > 0) _h = _h * value / _w; _w = value; }
        }

        public float Height
        {
            get => _h;
            set { if (value < 0) throw Com.Fail("高度不能为负"); if (LockAspectRatio == MsoTriState.msoTrue && _h > 0) _w = _w * value / _h; _h = value; }
        }

        internal void Place(float left, float top, float w, float h) { Left = left; Top = top; _w = w; _h = h; }

        public Range TopLeftCell
        {
            get
            {
                int r = 1, c = 1;
                while (r < A1.MaxRows && _sheet.Top(r + 1) <= Top) r++;
                while (c < A1.MaxCols && _sheet.Left(c + 1) <= Left) c++;
                return new Range(_sheet, new[] { new Rect(r, c, r, c) });
            }
        }

        /// <summary>
        /// The command argument is ignored. The shape is always moved to the front of the list,
        /// whereas Excel's ZOrder follows the given command (bring to front, send to back, forward
        /// or backward).
        /// </summary>
        public void ZOrder(MsoZOrderCmd ZOrderCmd)
        {
            var list = _sheet.Shapes.List;
            if (!list.Remove(this)) return;
            list.Insert(0, this);
        }

        /// <summary>
        /// Both copy methods put the shape on the application object instead of the system
        /// clipboard, as Excel does. CopyPicture also ignores its appearance and format arguments.
        /// </summary>
        public void Copy() => _sheet.Application.Clipboard = this;
        public void CopyPicture(object Appearance = null, object Format = null) => _sheet.Application.Clipboard = this;

        public void Delete()
        {
            if (!_sheet.Shapes.List.Remove(this)) throw Com.Fail("形状已被删除");
        }

        internal Shape CloneFor(Worksheet sheet)
        {
            var s = new Shape(sheet, Name, Type) { Picture = Picture, Text = Text, Rotation = Rotation, LockAspectRatio = LockAspectRatio };
            s.Place(Left, Top, _w, _h);
            s.Fill.Visible = Fill.Visible; s.Fill.ForeColor.RGB = Fill.ForeColor.RGB; s.Fill.Transparency = Fill.Transparency; s.Line.Visible = Line.Visible;
            return s;
        }

        internal static byte[] LoadImage(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                using (var ms = new MemoryStream(bytes)) using (Image.FromStream(ms)) { }
                return bytes;
            }
            catch (Exception ex) when (!(ex is System.Runtime.InteropServices.COMException))
            {
                throw Com.Fail("无法插入图片：" + ex.Message);
            }
        }
    }

    public class Shapes : IEnumerable
    {
        private readonly Worksheet _sheet;
        internal readonly List<Shape> List = new List<Shape>();
        private int _seq;
        internal Shapes(Worksheet sheet) { _sheet = sheet; }

        public int Count => List.Count;
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        public Shape Item(object Index)
        {
            if (Index is string name) return List.FirstOrDefault(s => s.Name == name) ?? throw Com.Fail("找不到指定名称的形状：" + name);
            int i = Convert.ToInt32(Index);
            return i >= 1 && i <= List.Count ? List[i - 1] : throw Com.Fail("形状序号越界");
        }

        internal Shape Add(string prefix, MsoShapeType type)
        {
            var s = new Shape(_sheet, prefix + " " + (++_seq), type);
            List.Add(s);
            return s;
        }

        /// <summary>
        /// LinkToFile and SaveWithDocument are ignored here. The image bytes are always read and
        /// stored with the shape.
        /// </summary>
        public Shape AddPicture(string Filename, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width, float Height)
        {
            byte[] bytes = Shape.LoadImage(Filename);
            if (Width < 0 || Height < 0)
                using (var ms = new MemoryStream(bytes)) using (var img = Image.FromStream(ms)) { if (Width < 0) Width = img.Width * 0.75f; if (Height < 0) Height = img.Height * 0.75f; }
            var s = Add("Picture", MsoShapeType.msoPicture);
            s.Picture = bytes;
            s.Place(Left, Top, Width, Height);
            return s;
        }

        /// <summary>
        /// Only the text and font size are used. The preset effect, font name, bold and italic
        /// arguments are ignored, and the size is a rough estimate, whereas Excel builds the
        /// WordArt from all of them.
        /// </summary>
        public Shape AddTextEffect(MsoPresetTextEffect PresetTextEffect, string Text, string FontName, float FontSize, MsoTriState FontBold, MsoTriState FontItalic, float Left, float Top)
        {
            if (string.IsNullOrEmpty(Text)) throw Com.Fail("艺术字文本不能为空");
            var s = Add("WordArt", MsoShapeType.msoTextEffect);
            s.Text = Text;
            s.Place(Left, Top, FontSize * Text.Length, FontSize * 1.2f);
            return s;
        }

        internal void CopyFrom(Shapes src)
        {
            foreach (var s in src.List) List.Add(s.CloneFor(_sheet));
            _seq = src._seq;
        }
    }

    /// <summary>Form controls (check box, option button, button) live on the drawing layer.</summary>
    public class FormControls
    {
        private readonly Worksheet _sheet; private readonly string _kind;
        internal FormControls(Worksheet sheet, string kind) { _sheet = sheet; _kind = kind; }
        public dynamic Add(double Left, double Top, double Width, double Height)
        {
            var s = _sheet.Shapes.Add(_kind, MsoShapeType.msoFormControl);
            s.Place((float)Left, (float)Top, (float)Width, (float)Height);
            return s;
        }
    }

    public class CheckBoxes : FormControls { internal CheckBoxes(Worksheet s) : base(s, "Check Box") { } }
    public class OptionButtons : FormControls { internal OptionButtons(Worksheet s) : base(s, "Option Button") { } }
    public class Buttons : FormControls { internal Buttons(Worksheet s) : base(s, "Button") { } }

    public class Chart
    {
        private readonly ChartObject _host;
        private byte[] _picture;
        internal Chart(ChartObject host) { _host = host; }

        /// <summary>Pastes the picture held by the application's clipboard.</summary>
        public dynamic Paste(object Type = null)
        {
            var src = _host.Sheet.Application.Clipboard as Shape;
            if (src?.Picture == null) throw Com.Fail("剪贴板上没有图片");
            _picture = src.Picture;
            return true;
        }

        /// <summary>
        /// FilterName and Interactive are ignored, and the file is always written as PNG. The image
        /// holds only the pasted picture on white, not the contents of a chart as Excel would draw
        /// it.
        /// </summary>
        public bool Export(string Filename, object FilterName = null, object Interactive = null)
        {
            int w = Math.Max(1, (int)Math.Round(_host.Width / 0.75)), h = Math.Max(1, (int)Math.Round(_host.Height / 0.75));
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.White);
                    if (_picture != null)
                        using (var ms = new MemoryStream(_picture)) using (var img = Image.FromStream(ms)) g.DrawImage(img, 0, 0, w, h);
                }
                bmp.Save(Filename, ImageFormat.Png);
            }
            return true;
        }
    }

    public class ChartObject
    {
        internal readonly Worksheet Sheet; internal readonly double Width, Height;
        private readonly ChartObjects _owner;
        internal ChartObject(ChartObjects owner, Worksheet sheet, double w, double h) { _owner = owner; Sheet = sheet; Width = w; Height = h; Chart = new Chart(this); }
        public Chart Chart { get; }
        public dynamic Delete() { Sheet.Charts.Remove(this); return true; }
    }

    public class ChartObjects
    {
        private readonly Worksheet _sheet;
        internal ChartObjects(Worksheet sheet) { _sheet = sheet; }
        /// <summary>
        /// Left and Top are ignored here, and only the size is kept.
        /// </summary>
        public ChartObject Add(double Left, double Top, double Width, double Height)
        {
            var c = new ChartObject(this, _sheet, Width, Height);
            _sheet.Charts.Add(c);
            return c;
        }
    }
}
