// Stand-in for Excel's ribbon: shows the add-in's customUI XML as a tool strip whose items call the ribbon's callbacks by name.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace ExcelHost
{
    internal sealed class RibbonHost : IRibbonUI
    {
        private readonly object _ribbon;
        private readonly List<Action> _refresh = new List<Action>();

        public RibbonHost(IRibbonExtensibility ribbon)
        {
            _ribbon = ribbon;
            Bar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, LayoutStyle = ToolStripLayoutStyle.Flow };
            XElement ui = XElement.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            foreach (XElement tab in ui.Descendants().Where(e => e.Name.LocalName == "tab"))
            {
                Bar.Items.Add(new ToolStripLabel((string)tab.Attribute("label") ?? "") { Font = new Font(Bar.Font, FontStyle.Bold) });
                foreach (XElement group in tab.Elements().Where(e => e.Name.LocalName == "group"))
                {
                    var head = new List<ToolStripItem> { new ToolStripSeparator(), new ToolStripLabel(Label(group)) { ForeColor = Color.Gray } };
                    Bar.Items.AddRange(head.ToArray());
                    var items = group.Elements().Select(c => Item(c, () => Visible(group))).Where(i => i != null).ToList();
                    Bar.Items.AddRange(items.ToArray());
                    _refresh.Add(() => { bool v = Visible(group); foreach (var h in head) h.Visible = v; });
                }
            }
            string onLoad = (string)ui.Attribute("onLoad");
            if (onLoad != null) Call(onLoad, this);
            Refresh();
        }

        public ToolStrip Bar { get; }

        public void Invalidate()
        {
            if (Bar.InvokeRequired) Bar.BeginInvoke((Action)Refresh);
            else Refresh();
        }

        /// <summary>
        /// Unlike Office, where InvalidateControl refreshes only the named control, this stub
        /// ignores ControlID and refreshes every item.
        /// </summary>
        public void InvalidateControl(string ControlID) => Invalidate();

        private void Refresh()
        {
            foreach (var r in _refresh) r();
        }

        /// <summary>One ribbon control as a tool strip item; labels, visibility and pressed state are re-read on Invalidate.</summary>
        private ToolStripItem Item(XElement e, Func<bool> groupVisible)
        {
            var control = new Control(e);
            ToolStripItem item;
            switch (e.Name.LocalName)
            {
                case "button":
                    item = new ToolStripButton();
                    item.Click += (s, a) => Call((string)e.Attribute("onAction"), control);
                    break;
                case "toggleButton":
                    var toggle = new ToolStripButton { CheckOnClick = true };
                    toggle.Click += (s, a) => { Call((string)e.Attribute("onAction"), control, toggle.Checked); Invalidate(); };
                    _refresh.Add(() => { if (e.Attribute("getPressed") != null) toggle.Checked = Call((string)e.Attribute("getPressed"), control) as bool? ?? false; });
                    item = toggle;
                    break;
                case "dynamicMenu":
                case "menu":
                    var menu = new ToolStripDropDownButton();
                    if (e.Name.LocalName == "menu") Fill(menu.DropDownItems, e);
                    else
                    {
                        menu.DropDownItems.Add("…");
                        menu.DropDownOpening += (s, a) => Fill(menu.DropDownItems, XElement.Parse((string)Call((string)e.Attribute("getContent"), control) ?? "<menu/>"));
                    }
                    item = menu;
                    break;
                // Only buttons, toggle buttons, menus and dynamic menus are shown. Other ribbon
                // controls that Office renders, such as edit boxes or galleries, are dropped here.
                default:
                    return null;
            }
            _refresh.Add(() =>
            {
                item.Text = Label(e, control);
                item.Visible = groupVisible() && Visible(e, control);
            });
            return item;
        }

        /// <summary>Menu XML (a static menu or what getContent returned) as menu items.</summary>
        private void Fill(ToolStripItemCollection items, XElement menu)
        {
            items.Clear();
            foreach (XElement e in menu.Elements())
            {
                var control = new Control(e);
                switch (e.Name.LocalName)
                {
                    case "button":
                        // Only the static enabled attribute is honoured, and only in menus. Office
                        // also calls getEnabled callbacks, which this stub never does.
                        var button = new ToolStripMenuItem(Label(e, control)) { Enabled = (string)e.Attribute("enabled") != "false" };
                        button.Click += (s, a) => Call((string)e.Attribute("onAction"), control);
                        items.Add(button);
                        break;
                    case "menu":
                        var sub = new ToolStripMenuItem(Label(e, control));
                        Fill(sub.DropDownItems, e);
                        items.Add(sub);
                        break;
                    case "menuSeparator":
                        items.Add(new ToolStripSeparator());
                        break;
                }
            }
        }

        private string Label(XElement e, Control control = null)
        {
            string get = (string)e.Attribute("getLabel");
            return get != null ? Call(get, control ?? new Control(e)) as string ?? "" : (string)e.Attribute("label") ?? "";
        }

        private bool Visible(XElement e, Control control = null)
        {
            string get = (string)e.Attribute("getVisible");
            return get != null ? Call(get, control ?? new Control(e)) as bool? ?? true : (string)e.Attribute("visible") != "false";
        }

        /// <summary>Calls a callback of the ribbon by name, as Excel does; an error in it is reported, not thrown.</summary>
        private object Call(string name, params object[] args)
        {
            if (string.IsNullOrEmpty(name)) return null;
            MethodInfo m = _ribbon.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
            if (m == null) { Console.Error.WriteLine("ribbon callback not found: " + name); return null; }
            try { return m.Invoke(_ribbon, args); }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine("ribbon callback " + name + " failed: " + ex.InnerException);
                return null;
            }
        }

        private sealed class Control : IRibbonControl
        {
            public Control(XElement e) { Id = (string)e.Attribute("id") ?? ""; Tag = (string)e.Attribute("tag") ?? ""; }
            public string Id { get; }
            public string Tag { get; }
            /// <summary>
            /// Always null here, whereas in Office Context gives the active window that holds the
            /// ribbon.
            /// </summary>
            public object Context => null;
        }
    }
}
