/*
 * Supplies Excel's ribbon: it returns the embedded XML and answers the callbacks the host invokes
 * by name. A category slot gets its label from SlotCategory, which prefers a pinned name and
 * otherwise maps bCatNN to CategoryOrder. Its menu is built from the cached installed-module list,
 * filtered to that category and turned into dynamic menu XML. Clicking a menu item runs the
 * feature through FeatureRouter on a freshly created host, then logs the outcome and tracks it in
 * telemetry. RefreshModules reloads that list and invalidates the ribbon held by the most recently
 * constructed instance. The undo and redo buttons drive AppAssembly.Undo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Dratetra.Core.Modules;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>
    /// 功能区：XML 为嵌入资源 Ribbon.xml，回调按名字由宿主调用。分类槽 bCat01–bCat13 依次对应
    /// CategoryOrder（可被置顶槽位改名），每个槽是列出已装功能的动态菜单。
    /// </summary>
    [ComVisible(true)]
    public sealed class DratetraRibbon : IRibbonExtensibility
    {
        /// <summary>功能分类顺序；目录里不在此列的分类归入最后的「已下载」。</summary>
        internal static readonly string[] CategoryOrder =
        {
            "数据处理", "格式美化", "公式计算", "行列操作", "工作表", "查找核对", "文本处理",
            "图片批注", "打印输出", "文件转换", "财务", "定制插件", "已下载",
        };

        /// <summary>
        /// The last constructed instance, kept static so the static RefreshModules can reach its
        /// ribbon handle.
        /// </summary>
        private static DratetraRibbon _current;
        /// <summary>
        /// Null until the first load. GetCatContent triggers a load when it is still null.
        /// </summary>
        private static List<ModuleManifest> _installed;
        private IRibbonUI _ui;

        public DratetraRibbon() { _current = this; }

        public string GetCustomUI(string ribbonId)
        {
            var asm = typeof(DratetraRibbon).Assembly;
            // Matched by suffix so any prefix on the manifest resource name is ignored. First
            // throws if no resource ends with Ribbon.xml.
            string name = asm.GetManifestResourceNames().First(n => n.EndsWith("Ribbon.xml", StringComparison.Ordinal));
            using (var reader = new StreamReader(asm.GetManifestResourceStream(name)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// The host hands over the ribbon handle here. It is needed later for Invalidate.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUi) { _ui = ribbonUi; }

        /// <summary>重读已装模块并让功能区重新取菜单内容。</summary>
        internal static void RefreshModules()
        {
            // If loading throws, the previous list is kept and only a log line is written.
            try { _installed = ModuleLoader.LoadInstalledCached(VstoModuleHost.ModulesDir, VstoModuleHost.RegistryPath, out _).ToList(); }
            catch (Exception ex) { ThisAddIn.SafeLog("RIBBON refresh FAIL " + ex.GetType().Name + ": " + ex.Message); }
            // Invalidate makes the host call the get-callbacks again, including GetCatContent.
            // Before Ribbon_Load the handle is null and nothing happens.
            try { _current?._ui?.Invalidate(); } catch { }
        }

        public void OnOpenMall(IRibbonControl control) => MallFormV2.ShowSingleton();

        public void OnOpenAi(IRibbonControl control) => AifForm.ShowExpanded();

        public void OnHelp(IRibbonControl control) => HelpForm.ShowSingleton();

        public void OnSpotlight(IRibbonControl control, bool pressed) => SpotlightService.Toggle();

        public bool GetSpotlightPressed(IRibbonControl control) => SpotlightService.IsEnabled;

        public void OnUndo(IRibbonControl control) => RunHistory(true);

        public void OnRedo(IRibbonControl control) => RunHistory(false);

        /// <summary>分组与分类槽的显示：用户在 ribbon-hide.json 里隐藏的 id 不显示。</summary>
        public bool GetVisible(IRibbonControl control) => !RibbonHideStore.Load(RibbonHideStore.DefaultPath()).Contains(control.Id);

        public string GetCatLabel(IRibbonControl control) => SlotCategory(control.Id);

        public string GetCatContent(IRibbonControl control)
        {
            string category = SlotCategory(control.Id);
            var installed = _installed;
            // Lazy first load. If it still fails, an empty list is used so the slot gets an empty
            // menu instead of an error.
            if (installed == null) { RefreshModules(); installed = _installed ?? new List<ModuleManifest>(); }
            var groups = new List<DynamicGallery.GalleryGroup>();
            foreach (var m in installed)
            {
                // A module whose category is not in CategoryOrder lands in "已下载". For example, a
                // module with category "统计" shows in the bCat13 slot unless that slot is pinned to
                // another name.
                string cat = CategoryOrder.Contains(m.Category) ? m.Category : "已下载";
                if (cat != category) continue;
                var g = new DynamicGallery.GalleryGroup { Name = m.DisplayName, Key = m.ModuleId };
                // A module with null FeatureIds still appears as a group with no items.
                foreach (string id in m.FeatureIds ?? Enumerable.Empty<string>())
                    g.Items.Add(new DynamicGallery.GalleryItem { FeatureId = id, Label = FeatureLabel(id) });
                groups.Add(g);
            }
            return DynamicGallery.BuildMenuXml(groups, control.Id);
        }

        /// <summary>分类菜单项：在当前表上经模块路由执行功能（授权检查在路由内），失败经宿主提示。</summary>
        public void OnCatItemClick(IRibbonControl control)
        {
            // The menu item's Tag carries the feature id. A null Tag becomes the empty string.
            string featureId = control.Tag ?? "";
            var host = VstoModuleHost.TryCreate();
            if (host == null) { StyledDialog.Info(null, "无忧办公", "未检测到活动表格。"); return; }
            // Set before Execute, so the feature can read which id invoked it.
            host.InvokedFeatureId = featureId;
            var sw = Stopwatch.StartNew();
            ModuleRunResult result = FeatureRouter.Execute(featureId, host, VstoModuleHost.ModulesDir, VstoModuleHost.RegistryPath);
            ThisAddIn.SafeLog("RIBBON feature " + featureId + " -> " + (result.Success ? "OK" : "FAIL " + result.Message));
            try
            {
                // Telemetry errors are swallowed so they cannot hide the feature's own result.
                ThisAddIn.Telemetry.Track(new TrackedEvent { Type = "op", Op = featureId, Mode = "ribbon", Result = result.Success ? "ok" : "fail", DurationMs = sw.ElapsedMilliseconds });
            }
            catch { }
            // Only failures are reported to the user. Success is silent apart from the log.
            if (!result.Success) host.ReportResult(result.Message, true);
        }

        private static string SlotCategory(string slotId)
        {
            // A pinned mapping wins, so a pinned slot can show any category name. A null slot id
            // is looked up as "".
            if (PinnedSlotsStore.Load(PinnedSlotsStore.DefaultPath()).TryGetValue(slotId ?? "", out string pinned)) return pinned;
            int n;
            // For example, "bCat03" gives n = 3 and "公式计算". "bCat14", "bCatX" or a null id fall
            // through to "".
            if (slotId != null && slotId.StartsWith("bCat", StringComparison.Ordinal) && int.TryParse(slotId.Substring(4), out n) && n >= 1 && n <= CategoryOrder.Length)
                return CategoryOrder[n - 1];
            return "";
        }

        private static string FeatureLabel(string featureId)
        {
            try
            {
                // ToArray takes a snapshot before iterating, because the catalog is reloaded on a
                // background task at startup.
                foreach (var m in CatalogCache.Modules.ToArray())
                    foreach (var f in m.Features)
                        if (f.Id == featureId && !string.IsNullOrEmpty(f.Name)) return f.Name;
            }
            catch { }
            // Falls back to the raw feature id when no feature matches, the name is empty, or
            // reading the catalog throws.
            return featureId;
        }

        private static void RunHistory(bool undo)
        {
            try
            {
                // A null result means there was nothing to undo or redo.
                var op = undo ? AppAssembly.Undo.Undo() : AppAssembly.Undo.Redo();
                ThisAddIn.SafeLog("RIBBON " + (undo ? "undo " : "redo ") + (op == null ? "(empty)" : op.Description));
            }
            catch (Exception ex)
            {
                // The operation refused and its entry stays where it was. The exception text is
                // both logged and shown.
                ThisAddIn.SafeLog("RIBBON " + (undo ? "undo" : "redo") + " refused: " + ex.Message);
                MessageBox.Show(ex.Message, "无忧办公", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
