/*
 * Turns the store's pipe-separated catalog text into module records with their feature lists.
 * Parse handles one line at a time and fills the optional fields through Field. ModuleLoader uses
 * the result to compare installed hashes.
 */
using System;
using System.Collections.Generic;

namespace Dratetra.Core.Modules
{
    /// <summary>
    /// 商城目录 catalog.txt 解析。格式：UTF-8 纯文本，每行一个模块，字段以 | 分隔（字段内不得含 | 与换行）：
    ///   id|name|desc|file|sha256|size|category|badge|manual|license|features
    /// 前四个字段必填（id、file 不能为空），其余可省略或留空；license 为空视为 "free"。
    /// features 为逗号分隔的 featureId:功能名（如 amount.cn:金额大写,amount.en:英文金额）。
    /// 空行与 # 开头的行忽略，字段数不足的行跳过；无法识别的文本得到空列表。
    /// 例：amount|金额工具|金额大写与英文金额|amount.enc|3f…c2|12 KB|财务|新|amount.html|free|amount.cn:金额大写,amount.en:英文金额
    /// </summary>
    public static class ServerCatalogParser
    {
        public sealed class ServerFeature
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
        }

        public sealed class ServerModule
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string Desc { get; set; } = "";
            public string File { get; set; } = "";
            public string Sha256 { get; set; } = "";
            public string Size { get; set; } = "";
            public string Category { get; set; } = "";
            public string Badge { get; set; } = "";
            public string Manual { get; set; } = "";
            /// <summary>
            /// Stays "free" unless the license field is non-empty.
            /// </summary>
            public string License { get; set; } = "free";
            public List<ServerFeature> Features { get; set; } = new List<ServerFeature>();
        }

        public static List<ServerModule> Parse(string catalogText)
        {
            var list = new List<ServerModule>();
            if (string.IsNullOrEmpty(catalogText)) return list;
            // Splitting on \n and trimming each line also strips \r, so CRLF text parses the same;
            // a line with spaces before # is a comment too.
            foreach (string raw in catalogText.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] f = line.Split('|');
                // Fewer than four fields skips the line; fields past the eleventh are ignored.
                if (f.Length < 4) continue;
                var m = new ServerModule
                {
                    Id = f[0].Trim(),
                    Name = f[1].Trim(),
                    Desc = f[2].Trim(),
                    File = f[3].Trim(),
                    Sha256 = Field(f, 4),
                    Size = Field(f, 5),
                    Category = Field(f, 6),
                    Badge = Field(f, 7),
                    Manual = Field(f, 8),
                };
                // Id and File are checked only after the record is built, so an empty one drops
                // the whole line.
                if (m.Id.Length == 0 || m.File.Length == 0) continue;
                string license = Field(f, 9);
                if (license.Length > 0) m.License = license;
                // A missing features field yields one empty item, which is skipped; "a:,b:Beta"
                // gives feature a named a and feature b named Beta.
                foreach (string item in Field(f, 10).Split(','))
                {
                    int colon = item.IndexOf(':');
                    string id = (colon < 0 ? item : item.Substring(0, colon)).Trim();
                    if (id.Length == 0) continue;
                    string name = colon < 0 ? "" : item.Substring(colon + 1).Trim();
                    m.Features.Add(new ServerFeature { Id = id, Name = name.Length > 0 ? name : id });
                }
                list.Add(m);
            }
            return list;
        }

        /// <summary>
        /// Returns the trimmed field, or an empty string when the line stops short.
        /// </summary>
        private static string Field(string[] f, int i) => i < f.Length ? f[i].Trim() : "";
    }
}
