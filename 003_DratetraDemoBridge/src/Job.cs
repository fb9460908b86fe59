/*
 * Plain data for build jobs. BuildResult holds output paths and counts, leaving null the counts
 * that don't apply to a format. Job adds the id, spec, a status starting at "queued", percent,
 * step log, error and timestamps.
 */
using System.Collections.Generic;

namespace Dratetra.DemoBridge {
    /// <summary>一次生成的产物；不适用的字段保持 null。</summary>
    internal class BuildResult {
        public string File;
        public string Pdf;
        public string Kind;
        public string Docx;
        public int? Slides;
        public int? Rows;
        public int? Pages;
    }

    /// <summary>队列中的一个生成任务，完成后带上产物字段；字段只在 JobManager 的锁内读写。</summary>
    internal sealed class Job : BuildResult {
        public string Id;
        public Spec Spec;
        public string Status = "queued";
        public int Percent;
        public List<Dictionary<string, object>> Steps = new List<Dictionary<string, object>>();
        public string Error;
        public double CreatedAt;
        public double? StartedAt;
        public double? FinishedAt;
    }
}
