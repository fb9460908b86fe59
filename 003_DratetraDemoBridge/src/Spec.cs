/*
 * Data classes describing one office output: title texts, KPIs, trend and mix series, a string
 * table, insights, sources and closing text. Strings default to "" and lists to empty, so
 * SheetBuilder reads Length and Count without null checks. Trend and Table default to null.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Dratetra.DemoBridge
{
    /// <summary>产物描述不合格时抛出。</summary>
    internal sealed class SpecException : Exception
    {
        /// <summary>
        /// Carries only a message for a rejected Spec.
        /// </summary>
        public SpecException(string message) : base(message) { }
    }

    /// <summary>核心指标。</summary>
    internal sealed class Kpi
    {
        public string Label = "";
        public string Value = "";
        public string Delta = "";
    }

    /// <summary>趋势数据：标签 + 数值 + 单位 + 说明。</summary>
    internal sealed class Trend
    {
        public List<string> Labels = new List<string>();
        public List<double> Values = new List<double>();
        /// <summary>
        /// Defaults to "元" unless the Spec provides another unit.
        /// </summary>
        public string Unit = "元";
        public string Caption = "";
    }

    /// <summary>构成项。</summary>
    internal sealed class MixItem
    {
        public string Label = "";
        public double Value;
    }

    /// <summary>明细表：列名 + 行（字符串）。</summary>
    internal sealed class TableData
    {
        public List<string> Columns = new List<string>();
        public List<List<string>> Rows = new List<List<string>>();
    }

    /// <summary>数据来源项。</summary>
    internal sealed class SourceItem
    {
        public string Name = "";
        /// <summary>
        /// SheetBuilder prints the quantity and unit only when this is positive.
        /// </summary>
        public long Qty;
        public string Unit = "";
        public string Note = "";
    }

    /// <summary>一份办公产物的完整描述。</summary>
    internal sealed class Spec
    {
        public string Pick = "";
        public string Title = "";
        public string Subtitle = "";
        public string Meta = "";
        public List<Kpi> Kpis = new List<Kpi>();
        public Trend Trend;
        public List<MixItem> Mix = new List<MixItem>();
        /// <summary>
        /// When this is null, SheetBuilder writes a two-column "项目/数值" header with no rows.
        /// </summary>
        public TableData Table;
        public List<string> Insights = new List<string>();
        public List<SourceItem> Sources = new List<SourceItem>();
        public string Closing = "";
    }
}
