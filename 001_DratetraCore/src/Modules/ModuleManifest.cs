/*
 * Plain data describing an installed module: its id, display name, category and the feature ids it
 * provides; strings default to empty.
 */
using System.Collections.Generic;

namespace Dratetra.Core.Modules
{
    /// <summary>模块元数据：id、显示名、分类与它提供的功能 id。</summary>
    public sealed class ModuleManifest
    {
        public string ModuleId { get; set; } = "";

        public string DisplayName { get; set; } = "";

        public string Category { get; set; } = "";

        public IEnumerable<string> FeatureIds { get; set; } = new List<string>();
    }
}
