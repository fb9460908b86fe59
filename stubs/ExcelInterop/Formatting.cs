// Stand-in for Excel's Interior, Font, Borders, Validation, Comment and FormatConditions: views over the in-memory cell store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Interior
    {
        private readonly Range _r; private readonly FormatCondition _fc;
        internal Interior(Range r) { _r = r; }
        internal Interior(FormatCondition fc) { _fc = fc; }
        /// <summary>
        /// Only eight entries here, whereas Excel's ColorIndex palette has 56; ColorIndex below is
        /// also read-only in this stub, while Excel's can be set.
        /// </summary>
        private static readonly (int index, int bgr)[] Palette = { (1, 0x000000), (2, 0xFFFFFF), (3, 0x0000FF), (4, 0x00FF00), (5, 0xFF0000), (6, 0x00FFFF), (7, 0xFF00FF), (8, 0xFFFF00) };

        /// <summary>BGR number; 16777215 when there is no fill; DBNull (Excel's Null) when the cells differ.</summary>
        public dynamic Color
        {
            get => _fc != null ? _fc.FillColor ?? 16777215.0 : _r.Uniform(d => d.Fill ?? 16777215.0);
            set
            {
                double? v = value == null || Convert.ToInt64(value) == -4142 ? (double?)null : Convert.ToDouble(value);
                if (_fc != null) _fc.FillColor = v; else _r.Edit(d => d.Fill = v);
            }
        }

        /// <summary>-4142 when there is no fill, else the nearest of the first palette entries.</summary>
        public dynamic ColorIndex => _r.Uniform(d =>
        {
            if (d.Fill == null) return -4142;
            int c = (int)d.Fill.Value;
            int Dist(int p) => Enumerable.Range(0, 3).Sum(i => Math.Abs(((p >> (8 * i)) & 255) - ((c >> (8 * i)) & 255)));
            return Palette.OrderBy(p => Dist(p.bgr)).First().index;
        });
    }

    public class Font
    {
        private readonly Range _r;
        internal Font(Range r) { _r = r; }
        public dynamic Bold { get => _r.Uniform(d => d.Bold); set { bool v = Convert.ToBoolean(value); _r.Edit(d => d.Bold = v); } }
        public dynamic Italic { get => _r.Uniform(d => d.Italic); set { bool v = Convert.ToBoolean(value); _r.Edit(d => d.Italic = v); } }
        public dynamic Strikethrough { get => _r.Uniform(d => d.Strikethrough); set { bool v = Convert.ToBoolean(value); _r.Edit(d => d.Strikethrough = v); } }
        public dynamic Superscript { get => _r.Uniform(d => d.Superscript); set { bool v = Convert.ToBoolean(value); _r.Edit(d => { d.Superscript = v; if (v) d.Subscript = false; }); } }
        public dynamic Subscript { get => _r.Uniform(d => d.Subscript); set { bool v = Convert.ToBoolean(value); _r.Edit(d => { d.Subscript = v; if (v) d.Superscript = false; }); } }
        public dynamic Underline { get => _r.Uniform(d => d.Underline); set { int v = Convert.ToInt32(value); _r.Edit(d => d.Underline = v); } }
        public dynamic Name { get => _r.Uniform(d => d.FontName); set { string v = Convert.ToString(value); _r.Edit(d => d.FontName = v); } }
        public dynamic Size { get => _r.Uniform(d => d.FontSize); set { double v = Convert.ToDouble(value); if (v < 1 || v > 409) throw Com.Fail("字号须在 1 到 409 之间"); _r.Edit(d => d.FontSize = v); } }
        public dynamic Color { get => _r.Uniform(d => d.FontColor); set { double v = Convert.ToDouble(value); _r.Edit(d => d.FontColor = v); } }
    }

    public class Border
    {
        private readonly Range _r; private readonly XlBordersIndex? _which;
        internal Border(Range r, XlBordersIndex? which) { _r = r; _which = which; }

        /// <summary>(cell, slot) pairs the border covers: slots are left, top, bottom, right.</summary>
        private IEnumerable<(int r, int c, int slot)> Slots()
        {
            foreach (var a in _r.Effective())
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                    {
                        // xlDiagonalDown and xlDiagonalUp match no case, so such a border reads as
                        // null and setting it changes nothing, whereas Excel draws diagonal
                        // borders.
                        switch (_which)
                        {
                            case null: for (int s = 0; s < 4; s++) yield return (r, c, s); break;
                            case XlBordersIndex.xlEdgeLeft: if (c == a.C1) yield return (r, c, 0); break;
                            case XlBordersIndex.xlEdgeTop: if (r == a.R1) yield return (r, c, 1); break;
                            case XlBordersIndex.xlEdgeBottom: if (r == a.R2) yield return (r, c, 2); break;
                            case XlBordersIndex.xlEdgeRight: if (c == a.C2) yield return (r, c, 3); break;
                            case XlBordersIndex.xlInsideVertical: if (c > a.C1) yield return (r, c, 0); if (c < a.C2) yield return (r, c, 3); break;
                            case XlBordersIndex.xlInsideHorizontal: if (r > a.R1) yield return (r, c, 1); if (r < a.R2) yield return (r, c, 2); break;
                        }
                    }
        }

        private object Get(Func<CellData, int, object> f)
        {
            object first = null; bool has = false;
            foreach (var (r, c, s) in Slots())
            {
                object v = f(_r.Sheet.Get(r, c) ?? Worksheet.Blank, s);
                if (!has) { first = v; has = true; } else if (!Equals(v, first)) return DBNull.Value;
            }
            return first;
        }

        private void Set(Action<CellData, int> f)
        {
            _r.Sheet.CheckEdit(_r.Areas_);
            foreach (var (r, c, s) in Slots()) f(_r.Sheet.Make(r, c), s);
        }

        public dynamic LineStyle
        {
            get => Get((d, s) => d.BorderStyle[s] == 0 ? -4142 : d.BorderStyle[s]);
            set { int v = Convert.ToInt32(value); Set((d, s) => d.BorderStyle[s] = v == -4142 ? 0 : v); }
        }

        public dynamic Weight { get => Get((d, s) => d.BorderWeight[s]); set { int v = Convert.ToInt32(value); Set((d, s) => { d.BorderWeight[s] = v; if (d.BorderStyle[s] == 0) d.BorderStyle[s] = 1; }); } }
        public dynamic Color { get => Get((d, s) => d.BorderColor[s]); set { double v = Convert.ToDouble(value); Set((d, s) => d.BorderColor[s] = v); } }
    }

    public class Borders : Border
    {
        private readonly Range _range;
        internal Borders(Range r) : base(r, null) { _range = r; }
        public Border this[XlBordersIndex Index] => new Border(_range, Index);
    }

    public class Validation
    {
        private readonly Range _r;
        internal Validation(Range r) { _r = r; }
        private Validation_ First => (_r.Sheet.Get(_r.Row, _r.Column) ?? Worksheet.Blank).Validation;
        private void Each(Action<Validation_> f)
        {
            if (First == null) throw Com.Fail("该区域没有数据验证");
            foreach (var (r, c) in _r.Positions()) { var v = _r.Sheet.Get(r, c)?.Validation; if (v != null) f(v); }
        }

        // As in Excel, reading the type fails where the range has no rule or more than one kind of rule.
        public int Type => _r.Positions().Select(p => _r.Sheet.Get(p.r, p.c)?.Validation?.Type).Distinct().Count() == 1 && First != null
            ? First.Type : throw Com.Fail("该区域没有数据验证或验证规则不一");
        public string Formula1 => First?.Formula1 ?? throw Com.Fail("该区域没有数据验证");
        public bool IgnoreBlank { get => First?.IgnoreBlank ?? true; set => Each(v => v.IgnoreBlank = value); }
        public bool InCellDropdown { get => First?.InCellDropdown ?? true; set => Each(v => v.InCellDropdown = value); }
        public bool ShowInput { get => First?.ShowInput ?? true; set => Each(v => v.ShowInput = value); }
        public string InputTitle { get => First?.InputTitle ?? ""; set => Each(v => v.InputTitle = value ?? ""); }
        public string InputMessage { get => First?.InputMessage ?? ""; set => Each(v => v.InputMessage = value ?? ""); }

        public void Delete() => _r.Edit(d => d.Validation = null);

        public void Add(XlDVType Type, object AlertStyle = null, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            foreach (var (r, c) in _r.Positions())
                if (_r.Sheet.Get(r, c)?.Validation != null) throw Com.Fail("该区域已有数据验证，请先删除");
            if (Type != XlDVType.xlValidateCustom && Type != XlDVType.xlValidateList && !Com.Given(Formula1) || Type == XlDVType.xlValidateList && string.IsNullOrEmpty(Convert.ToString(Formula1)))
                throw Com.Fail("数据验证缺少条件");
            var proto = new Validation_
            {
                Type = (int)Type,
                AlertStyle = Com.Given(AlertStyle) ? Convert.ToInt32(AlertStyle) : 1,
                Operator = Com.Given(Operator) ? Convert.ToInt32(Operator) : 1,
                Formula1 = Com.Given(Formula1) ? Convert.ToString(Formula1) : null,
                Formula2 = Com.Given(Formula2) ? Convert.ToString(Formula2) : null,
            };
            _r.Edit(d => d.Validation = proto.Clone());
        }
    }

    public class Comment
    {
        private readonly Worksheet _sheet; private readonly int _row, _col;
        internal Comment(Worksheet sheet, int row, int col) { _sheet = sheet; _row = row; _col = col; }
        private CellData Cell => _sheet.Get(_row, _col) is CellData d && d.Comment != null ? d : throw Com.Fail("批注已被删除");

        /// <summary>
        /// Start and Overwrite are ignored, and any given Text replaces the whole comment, whereas
        /// Excel uses them to insert text at a position.
        /// </summary>
        public string Text(object Text = null, object Start = null, object Overwrite = null)
        {
            var d = Cell;
            if (Com.Given(Text)) d.Comment = Convert.ToString(Text);
            return d.Comment;
        }

        public void Delete() { var d = Cell; d.Comment = null; d.CommentPicture = null; }

        public Shape Shape => new Shape(_sheet, "Comment " + A1.ColName(_col) + _row, Microsoft.Office.Core.MsoShapeType.msoComment) { PictureSink = p => Cell.CommentPicture = p };
    }

    public class FormatCondition
    {
        internal Worksheet Sheet;
        internal Rect[] Areas;
        internal int Type, Operator;
        internal string F1, F2;
        internal double? FillColor;

        internal FormatCondition CloneFor(Worksheet s) => new FormatCondition { Sheet = s, Areas = Areas, Type = Type, Operator = Operator, F1 = F1, F2 = F2, FillColor = FillColor };

        public string Formula1 => F1;
        public Interior Interior => new Interior(this);
        public void Delete() { Sheet.Conditions.Remove(this); Sheet.Book.Application.RefreshWindow(); }
    }

    public class FormatConditions : IEnumerable
    {
        private readonly Range _r;
        internal FormatConditions(Range r) { _r = r; }
        private List<FormatCondition> Mine => _r.Sheet.Conditions.Where(fc => fc.Areas.Any(a => _r.Areas_.Any(a.Intersects))).ToList();
        public int Count => Mine.Count;
        public dynamic this[object Index] { get { var m = Mine; int i = Convert.ToInt32(Index); return i >= 1 && i <= m.Count ? m[i - 1] : throw Com.Fail("条件格式序号越界"); } }
        public IEnumerator GetEnumerator() => Mine.GetEnumerator();

        public dynamic Add(XlFormatConditionType Type, object Operator = null, object Formula1 = null, object Formula2 = null, object String = null,
            object TextOperator = null, object DateOperator = null, object ScopeType = null)
        {
            string f1 = Com.Given(Formula1) ? Convert.ToString(Formula1, System.Globalization.CultureInfo.InvariantCulture) : null;
            if (string.IsNullOrEmpty(f1)) throw Com.Fail("条件格式缺少公式");
            if (Type == XlFormatConditionType.xlExpression && !f1.StartsWith("=")) f1 = "=" + f1;
            var fc = new FormatCondition
            {
                Sheet = _r.Sheet, Areas = _r.Areas_, Type = (int)Type, Operator = Com.Given(Operator) ? Convert.ToInt32(Operator) : 0,
                F1 = f1, F2 = Com.Given(Formula2) ? Convert.ToString(Formula2, System.Globalization.CultureInfo.InvariantCulture) : null,
            };
            _r.Sheet.Conditions.Add(fc);
            return fc;
        }
    }
}
