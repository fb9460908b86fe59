/*
 * Shows a single help window listing every feature in the cached catalog, one row per feature with
 * its module name, filtered live by the search box. Rows are built once when the window opens;
 * ApplyFilter rebuilds the visible list from them on each text change. OpenManual turns the
 * selected row's module manual name into a URL on the configured server and opens it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Dratetra.Core.Modules;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>使用帮助面板：列出目录里的全部功能（名称 + 所属模块），
    /// 支持搜索过滤；选中功能打开其所属模块的说明书（Manual 字段），
    /// 无说明书时给出提示。Excel/WPS 共用。</summary>
    internal sealed class HelpForm : Form
    {
        private const string SearchHint = "输入功能名或模块名搜索…";
        /// <summary>
        /// Manual names must be one run of letters, digits, dot, underscore or hyphen; anything
        /// else, including an empty name, counts as no manual, so no slash or space can enter the
        /// URL path.
        /// </summary>
        private static readonly Regex SafeManual = new Regex("^[A-Za-z0-9._-]+$", RegexOptions.Compiled);
        private static HelpForm _open;
        private readonly TextBox _search = new TextBox();
        private readonly ListView _list = new ListView();
        private readonly List<Row> _rows = new List<Row>();

        /// <summary>
        /// Reuses the open window while it exists; a closed window is disposed, so a new one is
        /// created.
        /// </summary>
        public static void ShowSingleton()
        {
            if (_open != null && !_open.IsDisposed) { _open.Activate(); return; }
            _open = new HelpForm();
            _open.Show();
        }

        private HelpForm()
        {
            Text = "使用帮助";
            Width = 760; Height = 560;
            MinimumSize = new Size(560, 380);
            StartPosition = FormStartPosition.CenterScreen;
            Font = SystemFonts.MessageBoxFont;

            var top = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8) };
            _search.Dock = DockStyle.Fill;
            // The hint is placeholder text held in Text itself and drawn grey; Enter clears it and
            // Leave restores it when the box is blank.
            _search.Text = SearchHint;
            _search.ForeColor = Color.Gray;
            _search.Enter += (s, e) => {
                if (_search.Text == SearchHint)
                {
                    _search.Text = "";
                    _search.ForeColor = Color.Black;
                }
            };
            _search.Leave += (s, e) => {
                if (_search.Text.Trim().Length == 0)
                {
                    _search.Text = SearchHint;
                    _search.ForeColor = Color.Gray;
                }
            };
            // Setting or clearing the hint also fires TextChanged; ApplyFilter maps the hint back
            // to an empty query.
            _search.TextChanged += (s, e) => ApplyFilter();
            top.Controls.Add(_search);

            // Right-to-left flow puts the first-added Close button at the far right, with the
            // manual button to its left.
            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8),
            };
            var close = new Button { Text = "关闭", Width = 90, Height = 28 };
            close.Click += (s, e) => Close();
            var open = new Button { Text = "查看说明书", Width = 110, Height = 28 };
            open.Click += (s, e) => OpenManual();
            bottom.Controls.Add(close);
            bottom.Controls.Add(open);

            _list.Dock = DockStyle.Fill;
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.MultiSelect = false;
            _list.HideSelection = false;
            _list.Columns.Add("模块", 200);
            _list.Columns.Add("功能", 480);
            _list.DoubleClick += (s, e) => OpenManual();

            // Controls added later dock first, so the top and bottom panels take their edges and
            // the Fill list takes the rest.
            Controls.Add(_list);
            Controls.Add(bottom);
            Controls.Add(top);

            // The catalog must be loaded before LoadRows reads CatalogCache.Modules; if it yields
            // nothing, ApplyFilter shows the no-data row.
            CatalogCache.EnsureLoaded();
            LoadRows();
        }

        private void LoadRows()
        {
            _rows.Clear();
            foreach (var module in CatalogCache.Modules)
                foreach (var feature in module.Features)
                    _rows.Add(new Row
                    {
                        Module = module.Name,
                        Feature = feature.Name,
                        Manual = module.Manual, // 功能无独立说明书字段：帮助面板用模块 Manual
                    });
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // The hint counts as an empty query, which keeps every row.
            var q = _search.Text == SearchHint ? "" : _search.Text.Trim();
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                int shown = 0;
                foreach (var row in _rows)
                {
                    // A row stays when the query occurs, ignoring case, in the module or feature
                    // name; query "sum" keeps a feature named "Quick Sum" in any module.
                    if (q.Length > 0
                        && row.Module.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                        && row.Feature.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    var item = new ListViewItem(row.Module);
                    item.SubItems.Add(row.Feature);
                    item.Tag = row;
                    _list.Items.Add(item);
                    shown++;
                }
                // Placeholder rows carry no Tag, so OpenManual reads a null row for them and
                // reports that no manual exists.
                if (_rows.Count == 0)
                    _list.Items.Add(new ListViewItem(new[] { "（暂无目录数据，请联网后重试）", "" }));
                else if (shown == 0)
                    _list.Items.Add(new ListViewItem(new[] { "（没有匹配的功能，换个关键词试试）", "" }));
            }
            finally { _list.EndUpdate(); }
        }

        private void OpenManual()
        {
            if (_list.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先在列表中选择一个功能。", "无忧办公");
                return;
            }
            var row = _list.SelectedItems[0].Tag as Row;
            // A missing row or manual becomes an empty string, which the pattern rejects.
            var rel = (row == null ? "" : row.Manual ?? "").Trim();
            if (!SafeManual.IsMatch(rel))
            {
                MessageBox.Show("该功能暂无说明书。", "无忧办公");
                return;
            }
            // 说明书位于商城服务器 /files/ 下。
            var url = AppConfig.Load().MallServerUrl.Trim().TrimEnd('/') + "/files/" + rel;
            // A false result from UrlLauncher.Open is reported to the user.
            if (!UrlLauncher.Open(url, "help.manual"))
                MessageBox.Show("说明书暂不可用，请稍后再试。", "无忧办公");
        }

        private sealed class Row { public string Module; public string Feature; public string Manual; }
    }
}
