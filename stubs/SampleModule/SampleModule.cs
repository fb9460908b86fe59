// Stand-in for a mall module: amount tools on the selection (Chinese capitals, English amount, trim), written beside it or in place.
using System;
using System.Globalization;
using System.Reflection;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Engines;
using Dratetra.Core.Modules;
using Dratetra.Core.Recipe;

// Catalog text the vendor server stand-in reads when it packs this module.
[assembly: AssemblyMetadata("desc", "选区金额转中文大写、英文金额，清理文本空格")]
[assembly: AssemblyMetadata("badge", "示例")]
[assembly: AssemblyMetadata("feature:sample.amount-cn", "金额大写")]
[assembly: AssemblyMetadata("feature:sample.amount-en", "英文金额")]
[assembly: AssemblyMetadata("feature:sample.trim", "清除首尾空格")]

namespace Dratetra.SampleModule
{
    public sealed class AmountToolsModule : IDratetraModule
    {
        public const string AmountCn = "sample.amount-cn";
        public const string AmountEn = "sample.amount-en";
        public const string Trim = "sample.trim";

        public string ModuleId => "sample-amount";

        public ModuleManifest Manifest => new ModuleManifest
        {
            ModuleId = ModuleId,
            DisplayName = "金额工具（示例）",
            Category = "财务",
            FeatureIds = new[] { AmountCn, AmountEn, Trim },
        };

        /// <summary>按宿主传入的功能 id 执行；直接运行（无功能 id）时做金额大写。</summary>
        public void Run(IDratetraHost host)
        {
            object[,] sel = host.ReadSelection() ?? throw new DratetraException("请先选中要处理的区域。");
            int rows = sel.GetLength(0), cols = sel.GetLength(1);
            int r0 = sel.GetLowerBound(0), c0 = sel.GetLowerBound(1);
            string feature = host.InvokedFeatureId ?? "";
            var output = new object[rows, cols];
            int done = 0;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    object v = sel[r0 + r, c0 + c];
                    string text = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                    if (feature == Trim)
                    {
                        output[r, c] = v is string ? text.Trim() : v;
                        continue;
                    }
                    output[r, c] = "";
                    if (!TryAmount(v, text, out decimal amount)) continue;
                    output[r, c] = feature == AmountEn ? EnglishAmountEngine.ToEnglish(amount) : new AmountCnEngine().ToCn(amount);
                    done++;
                }
            }

            FeatureResult result;
            if (feature == Trim)
            {
                result = host.WriteSelection(output);
            }
            else
            {
                if (done == 0) throw new DratetraException("选区中没有可转换的金额。");
                // 结果写在选区右侧，已有内容时整列右移，不覆盖。
                string beside = A1Range.ColumnLetter(host.AnchorCol + cols) + host.AnchorRow;
                result = host.WriteRangeAvoidOverwriteDirected(beside, output, true);
            }
            if (result.Status == FeatureStatus.Failed) throw new DratetraException(result.Message);
        }

        private static bool TryAmount(object v, string text, out decimal amount)
        {
            amount = 0m;
            if (v is double d) { amount = (decimal)d; return amount >= 0m; }
            string s = text.Trim().Replace(",", "").TrimStart('¥', '￥');
            return s.Length > 0 && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount >= 0m;
        }
    }
}
