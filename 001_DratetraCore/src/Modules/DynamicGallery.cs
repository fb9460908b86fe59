/*
 * Turns grouped installed features into the XML of an Office Ribbon dynamic menu. MergeFeatures
 * moves features between groups in place, according to a feature-to-group-key map. BuildMenuXml
 * then writes a submenu for each group with two or more valid items, a bare button for a group
 * with exactly one, and a disabled placeholder when nothing qualifies. Each button carries the
 * feature id as its tag, and every text value passes through Esc before it enters an attribute.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dratetra.Core.Abstractions;

namespace Dratetra.Core.Modules
{
    /// <summary>动态运行按钮：把已装功能转成 Ribbon 菜单 XML。</summary>
    public static class DynamicGallery
    {
        /// <summary>单个已装功能（一个按钮）。FeatureId 是执行入口。</summary>
        public sealed class GalleryItem
        {
            /// <summary>
            /// BuildMenuXml skips any item whose FeatureId or Label is empty.
            /// </summary>
            public string FeatureId = "";
            public string Label = "";
        }

        /// <summary>一个功能分组（一级菜单 + 二级按钮）。</summary>
        public sealed class GalleryGroup
        {
            public string Name = "";
            public string Key = "";
            public List<GalleryItem> Items = new List<GalleryItem>();
        }

        /// <summary>构建菜单 XML（一个功能分组一个子菜单，只列已装功能；单项分组直接列按钮）。</summary>
        public static string BuildMenuXml(
            IEnumerable<GalleryGroup> groups,
            string groupKey,
            string onAction = "OnCatItemClick")
        {
            var sb = new StringBuilder();
            sb.Append("<menu xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\">");
            bool any = false;
            // Only submenus are counted, which keeps their ids distinct. For example, groups with
            // 2, 1 and 3 valid items give submenus ending _grp0 and _grp1, with the single item
            // emitted as a plain button between them.
            int submenuIndex = 0;
            if (groups != null)
            {
                foreach (var g in groups)
                {
                    if (g == null || g.Items == null)
                    {
                        continue;
                    }
                    // 只放已装功能；未装项不显示
                    var items = new List<GalleryItem>();
                    foreach ( var it in g.Items)
                    {
                        if (it != null && !string.IsNullOrEmpty(it.FeatureId) && !string.IsNullOrEmpty(it.Label))
                        {
                            items.Add(it);
                        }
                    }
                    if (items.Count == 0)
                    {
                        continue;
                    }
                    if (items.Count == 1)
                    {
                        AppendButton(sb, groupKey, items[0], onAction);
                    }
                    else
                    {
                        string groupName = string.IsNullOrEmpty(g.Name) ? "更多功能" : g.Name;
                        sb.Append("<menu id=\"dyn_").Append(Esc(groupKey)).Append("_grp").Append(submenuIndex++)
                          .Append("\" label=\"").Append(Esc(groupName)).Append("\">");
                        foreach (var it in items)
                        {
                            AppendButton(sb, groupKey, it, onAction);
                        }
                        sb.Append("</menu>");
                    }
                    any = true;
                }
            }
            if (!any)
            {
                // Shown when no group had a valid item, including a null or empty groups argument,
                // so the returned menu is never empty.
                sb.Append("<button id=\"dyn_").Append(Esc(groupKey)).Append("_none\" label=\"暂无已装功能\" enabled=\"false\" />");
            }
            sb.Append("</menu>");
            return sb.ToString();
        }

        /// <summary>把 featureToGroupKey 中的功能移到其值所指 Key 的分组内。</summary>
        public static void MergeFeatures(IEnumerable<GalleryGroup> groups, IDictionary<string, string> featureToGroupKey)
        {
            if (groups == null || featureToGroupKey == null || featureToGroupKey.Count == 0)
            {
                return;
            }
            // Keys are looked up case-insensitively, and when two groups share a key, the first
            // one listed becomes the target.
            var byKey = new Dictionary<string, GalleryGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in groups)
            {
                if (g != null && !string.IsNullOrEmpty(g.Key) && !byKey.ContainsKey(g.Key))
                {
                    byKey.Add(g.Key, g);
                }
            }
            foreach (var kv in featureToGroupKey)
            {
                GalleryGroup target;
                // A mapping whose group key is null or matches no group is ignored, and the
                // feature stays where it was.
                if (!byKey.TryGetValue(kv.Value ?? "", out target))
                {
                    continue;
                }
                // groups is walked again for every mapping, so it must be a collection that can be
                // enumerated repeatedly, not a one-shot sequence.
                foreach (var g in groups)
                {
                    if (g == null || ReferenceEquals(g, target) || g.Items == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < g.Items.Count; i++)
                    {
                        var it = g.Items[i];
                        if (it == null)
                        {
                            continue;
                        }
                        if (string.Equals(it.FeatureId, kv.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            g.Items.RemoveAt(i);
                            // Steps back after RemoveAt so the item that slid into index i is
                            // still examined. Moved items are appended to the end of the target's
                            // list.
                            i--;
                            target.Items.Add(it);
                        }
                    }
                }
            }
        }

        private static void AppendButton(StringBuilder sb, string groupKey, GalleryItem item, string onAction)
        {
            sb.Append("<button id=\"dyn_").Append(Esc(groupKey)).Append("_")
              .Append(Esc(item.FeatureId))
              .Append("\" tag=\"").Append(Esc(item.FeatureId))
              .Append("\" label=\"").Append(Esc(item.Label))
              .Append("\" onAction=\"").Append(Esc(onAction))
              .Append("\" />");
        }

        private static string Esc(string s)
        {
            if (s == null)
            {
                s = "";
            }
            // Ampersand is replaced first so the entities added by the later replacements are not
            // escaped twice. Single quotes are left alone because every attribute here is
            // double-quoted.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
