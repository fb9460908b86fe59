/*
 * Turns an OCR service's JSON reply into a mutable plan object. Parse reads the text with JsonMini
 * and hands the root to FromJson, which copies top-level scalars with fallback defaults, collects
 * warnings and blocks, and builds one table through ParseTable. ParseTable serves both the
 * top-level table and every block. Each caller first picks which JSON object holds the table keys,
 * then ParseTable reads columns, a padded cell grid, merges, low-confidence cells and style from
 * it. Missing or wrongly typed keys leave defaults instead of throwing; only a null input or a
 * non-object root is rejected.
 */
using System;
using System.Collections.Generic;

namespace Dratetra.Core.Ocr;

/// <summary>DocPlan —— OCR 服务返回的排版计划（文字 + 可选表格或多段块）。</summary>
public sealed class OcrDocPlan
{
    /// <summary>
    /// This default matches the fallback FromJson passes for a missing "version", so a constructed
    /// plan and a parsed plan agree.
    /// </summary>
    public string Version { get; set; } = "1.0";
    public string DocType { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Language { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Warnings and Blocks are get-only lists filled in place by FromJson; callers add to them
    /// rather than replace them.
    /// </summary>
    public List<string> Warnings { get; } = new List<string>();
    /// <summary>
    /// Never null after parsing, because FromJson always assigns a table, which is empty when the
    /// JSON has none.
    /// </summary>
    public OcrTablePlan Table { get; set; } = new OcrTablePlan();
    public double Confidence { get; set; }

    public string Provider { get; set; } = "";
    public string PromptVersion { get; set; } = "";

    public List<OcrBlockPlan> Blocks { get; } = new List<OcrBlockPlan>();

    /// <summary>
    /// Null text throws before any parsing; the parsed root then takes exactly the FromJson path.
    /// </summary>
    public static OcrDocPlan Parse(string json)
    {
        if (json == null)
        {
            throw new ArgumentNullException(nameof(json));
        }

        return FromJson(JsonMini.Parse(json));
    }

    public static OcrDocPlan FromJson(JsonValue root)
    {
        if (root == null)
        {
            throw new ArgumentNullException(nameof(root));
        }

        // A top-level array or scalar is rejected with FormatException, since every field below is
        // read as an object key.
        if (root.Kind != JsonKind.Object)
        {
            throw new FormatException("DocPlan 顶层必须是 JSON 对象");
        }

        OcrDocPlan p = new OcrDocPlan();
        p.Version = OcrJsonHelper.GetString(root, "version", "1.0");
        p.DocType = OcrJsonHelper.GetString(root, "doc_type", "");
        p.Title = OcrJsonHelper.GetString(root, "title", "");
        p.Subtitle = OcrJsonHelper.GetString(root, "subtitle", "");
        p.Language = OcrJsonHelper.GetString(root, "language", "");
        p.Text = OcrJsonHelper.GetString(root, "text", "");
        p.Provider = OcrJsonHelper.GetString(root, "provider", "");
        p.PromptVersion = OcrJsonHelper.GetString(root, "prompt_version", "");
        p.Confidence = OcrJsonHelper.GetDouble(root, "confidence", 0);

        // Each warning element goes through ToText whatever its kind, so a number or object in the
        // list still adds an entry; a missing or non-array "warnings" leaves the list empty.
        if (root.TryGet("warnings", out JsonValue warningsValue) && warningsValue.Kind == JsonKind.Array)
        {
            foreach (JsonValue w in warningsValue.Array)
            {
                p.Warnings.Add(OcrJsonHelper.ToText(w));
            }
        }

        // The object carrying the table keys is chosen first, then parsed; when neither table form
        // is present, the root itself is parsed.
        p.Table = ParseTable(ResolveTableSource(root));

        if (root.TryGet("blocks", out JsonValue blocksValue) && blocksValue.Kind == JsonKind.Array)
        {
            foreach (JsonValue b in blocksValue.Array)
            {
                // Non-object entries in "blocks" are skipped, so Blocks can be shorter than the
                // JSON array.
                if (b.Kind == JsonKind.Object)
                {
                    p.Blocks.Add(ParseBlock(b));
                }
            }
        }

        return p;
    }

    /// <summary>兼容两种形态：nested {"table": {"cells": ...}} 或 legacy flat {"cells": ...}。</summary>
    private static JsonValue ResolveTableSource(JsonValue root)
    {
        // Precedence: a nested "table" object with a "cells" array, then a flat "cells" array on
        // the root, then a nested "table" object without cells, then the root. Example:
        // {"table":{"title_rows":1},"cells":[["a"]]} takes the flat branch and returns the root,
        // so title_rows is then read from the root and falls back to 0.
        if (root.TryGet("table", out JsonValue table)
            && table.Kind == JsonKind.Object
            && table.TryGet("cells", out JsonValue nestedCells)
            && nestedCells.Kind == JsonKind.Array)
        {
            return table;
        }

        if (root.TryGet("cells", out JsonValue flatCells) && flatCells.Kind == JsonKind.Array)
        {
            return root;
        }

        // Reached only when no cells array exists in either place; a nested table object is still
        // preferred so its columns, merges or style are read.
        return root.TryGet("table", out table) && table.Kind == JsonKind.Object ? table : root;
    }

    private static OcrTablePlan ParseTable(JsonValue source)
    {
        OcrTablePlan t = new OcrTablePlan();
        // When the source is the root, these keys and all the ones below are read from the top
        // level of the reply.
        t.TitleRows = OcrJsonHelper.GetInt(source, "title_rows", 0);
        t.HeaderRows = OcrJsonHelper.GetInt(source, "header_rows", 0);

        // Non-object column entries are skipped. Index is copied from the JSON, not taken from
        // array position, so it need not follow list order.
        if (source.TryGet("columns", out JsonValue columns) && columns.Kind == JsonKind.Array)
        {
            foreach (JsonValue c in columns.Array)
            {
                if (c.Kind != JsonKind.Object)
                {
                    continue;
                }

                t.Columns.Add(new OcrColumnPlan
                {
                    Index = OcrJsonHelper.GetInt(c, "index", 0),
                    Label = OcrJsonHelper.GetString(c, "label", ""),
                    Type = OcrJsonHelper.GetString(c, "type", ""),
                    Align = OcrJsonHelper.GetString(c, "align", ""),
                    WidthRatio = OcrJsonHelper.GetDouble(c, "width_ratio", 0),
                });
            }
        }

        t.Cells = ParseCells(source);

        // Merge and low-confidence coordinates are copied as given, with no check against the size
        // of the cell grid.
        if (source.TryGet("merges", out JsonValue merges) && merges.Kind == JsonKind.Array)
        {
            foreach (JsonValue m in merges.Array)
            {
                if (m.Kind != JsonKind.Object)
                {
                    continue;
                }

                t.Merges.Add(new OcrMerge
                {
                    R1 = OcrJsonHelper.GetInt(m, "r1", 0),
                    C1 = OcrJsonHelper.GetInt(m, "c1", 0),
                    R2 = OcrJsonHelper.GetInt(m, "r2", 0),
                    C2 = OcrJsonHelper.GetInt(m, "c2", 0),
                });
            }
        }

        if (source.TryGet("low_confidence_cells", out JsonValue lowConfidenceCells)
            && lowConfidenceCells.Kind == JsonKind.Array)
        {
            foreach (JsonValue lc in lowConfidenceCells.Array)
            {
                if (lc.Kind == JsonKind.Object)
                {
                    t.LowConfidenceCells.Add(new OcrLowConfidenceCell
                    {
                        R = OcrJsonHelper.GetInt(lc, "r", 0),
                        C = OcrJsonHelper.GetInt(lc, "c", 0),
                        Confidence = OcrJsonHelper.GetDouble(lc, "confidence", 0),
                    });
                }
            }
        }

        // Style is read from the same source object the rest of the table came from.
        t.Style = ParseStyle(source);
        return t;
    }

    private static string[,] ParseCells(JsonValue source)
    {
        // A missing or non-array "cells" gives a 0x0 grid, never null.
        if (!source.TryGet("cells", out JsonValue cells) || cells.Kind != JsonKind.Array)
        {
            return new string[0, 0];
        }

        List<string[]> rows = new List<string[]>();
        int maxCols = 0;
        foreach (JsonValue row in cells.Array)
        {
            // Non-array rows are dropped, so grid row r is the r-th array row, not the r-th JSON
            // element.
            if (row.Kind != JsonKind.Array)
            {
                continue;
            }

            // Every element is converted with ToText whatever its JSON kind.
            string[] rowCells = new string[row.Array.Count];
            for (int j = 0; j < row.Array.Count; j++)
            {
                rowCells[j] = OcrJsonHelper.ToText(row.Array[j]);
            }

            rows.Add(rowCells);
            if (rowCells.Length > maxCols)
            {
                maxCols = rowCells.Length;
            }
        }

        // Ragged rows are padded on the right with empty strings up to the widest row. Example:
        // [["a","b","c"],["d"]] gives a 2x3 grid whose second row is "d", "", "".
        string[,] grid = new string[rows.Count, maxCols];
        for (int r = 0; r < rows.Count; r++)
        {
            for (int c = 0; c < maxCols; c++)
            {
                grid[r, c] = c < rows[r].Length ? rows[r][c] : "";
            }
        }

        return grid;
    }

    private static OcrTableStyle ParseStyle(JsonValue source)
    {
        OcrTableStyle s = new OcrTableStyle();

        JsonValue styleSrc = source;
        // Style keys come from a nested "style" object when one exists, otherwise flat from the
        // source. The two forms are not merged, so a flat key beside a nested style object is
        // ignored.
        if (source.TryGet("style", out JsonValue nested) && nested.Kind == JsonKind.Object)
        {
            styleSrc = nested;
        }

        // These fallbacks equal the OcrTableStyle initializers, so an absent style and a
        // default-constructed one match.
        s.Border = OcrJsonHelper.GetString(styleSrc, "border", "grid");
        s.HeaderBold = OcrJsonHelper.GetBool(styleSrc, "header_bold", true);
        s.HeaderFill = OcrJsonHelper.GetString(styleSrc, "header_fill", "");
        s.FontFamily = OcrJsonHelper.GetString(styleSrc, "font_family", "宋体");
        s.FontSizePt = OcrJsonHelper.GetDouble(styleSrc, "font_size_pt", 10.5);
        s.TitleFontSizePt = OcrJsonHelper.GetDouble(styleSrc, "title_font_size_pt", 16.0);
        s.NumberAlign = OcrJsonHelper.GetString(styleSrc, "number_align", "");
        s.DateAlign = OcrJsonHelper.GetString(styleSrc, "date_align", "");
        s.TextAlign = OcrJsonHelper.GetString(styleSrc, "text_align", "");
        s.WrapText = OcrJsonHelper.GetBool(styleSrc, "wrap_text", true);
        return s;
    }

    private static OcrBlockPlan ParseBlock(JsonValue value)
    {
        OcrBlockPlan b = new OcrBlockPlan();
        b.Type = OcrJsonHelper.GetString(value, "type", "");
        b.Level = OcrJsonHelper.GetInt(value, "level", 0);
        b.Text = OcrJsonHelper.GetString(value, "text", "");
        b.Ordered = OcrJsonHelper.GetBool(value, "ordered", false);

        // Items are converted with ToText whatever their kind, and non-array "items" leaves the
        // list empty.
        if (value.TryGet("items", out JsonValue items) && items.Kind == JsonKind.Array)
        {
            foreach (JsonValue item in items.Array)
            {
                b.Items.Add(OcrJsonHelper.ToText(item));
            }
        }

        // Every block gets a parsed table regardless of its "type"; a block without table keys
        // ends up with a 0x0 grid and default style.
        b.Table = ParseTable(ResolveBlockTableSource(value));
        return b;
    }

    /// <summary>block 形态：nested {"type": "table", "table": {...}}；或 block-style
    /// {"type": "table", "cells": ...}。</summary>
    private static JsonValue ResolveBlockTableSource(JsonValue block)
    {
        // Unlike ResolveTableSource, a nested "table" object wins here even without a "cells"
        // array.
        return block.TryGet("table", out JsonValue table) && table.Kind == JsonKind.Object ? table : block;
    }
}

/// <summary>单张表的骨架 —— title / header rows，列，cells[r][c]，merges，style，low-confidence
/// 单格。</summary>
public sealed class OcrTablePlan
{
    /// <summary>
    /// Copied as given from JSON, defaulting to 0; parsing does not relate these counts to the grid
    /// height.
    /// </summary>
    public int TitleRows { get; set; }
    public int HeaderRows { get; set; }
    public List<OcrColumnPlan> Columns { get; } = new List<OcrColumnPlan>();
    /// <summary>
    /// Indexed [row, column]; padded positions hold empty strings.
    /// </summary>
    public string[,] Cells { get; set; } = new string[0, 0];
    public List<OcrMerge> Merges { get; } = new List<OcrMerge>();
    public OcrTableStyle Style { get; set; } = new OcrTableStyle();
    public List<OcrLowConfidenceCell> LowConfidenceCells { get; } = new List<OcrLowConfidenceCell>();
}

public sealed class OcrColumnPlan
{
    public int Index { get; set; }
    public string Label { get; set; } = "";
    public string Type { get; set; } = "";
    public string Align { get; set; } = "";
    public double WidthRatio { get; set; }
}

public sealed class OcrMerge
{
    public int R1 { get; set; }
    public int C1 { get; set; }
    public int R2 { get; set; }
    public int C2 { get; set; }
}

public sealed class OcrLowConfidenceCell
{
    public int R { get; set; }
    public int C { get; set; }
    public double Confidence { get; set; }
}

public sealed class OcrTableStyle
{
    /// <summary>
    /// Defaults mirror the fallbacks in ParseStyle.
    /// </summary>
    public string Border { get; set; } = "grid";
    public bool HeaderBold { get; set; } = true;
    public string HeaderFill { get; set; } = "";
    public string FontFamily { get; set; } = "宋体";
    public double FontSizePt { get; set; } = 10.5;
    public double TitleFontSizePt { get; set; } = 16;
    public string NumberAlign { get; set; } = "";
    public string DateAlign { get; set; } = "";
    public string TextAlign { get; set; } = "";
    public bool WrapText { get; set; } = true;
}

public sealed class OcrBlockPlan
{
    public string Type { get; set; } = "";
    public int Level { get; set; }
    public string Text { get; set; } = "";
    public List<string> Items { get; } = new List<string>();
    public bool Ordered { get; set; }
    /// <summary>
    /// Never null, since ParseBlock always assigns a table.
    /// </summary>
    public OcrTablePlan Table { get; set; } = new OcrTablePlan();
}
