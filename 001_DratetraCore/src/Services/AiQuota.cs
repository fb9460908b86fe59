namespace Dratetra.Core.Services
{
    /// <summary>AI 配额快照。Used/Limit 是总量；Error 表示快照失败。</summary>
    public struct AiQuota
    {
        /// <summary>
        /// Used and Limit are totals; read them only when Error is false.
        /// </summary>
        public long Used;
        public long Limit;

        public bool Error;
    }
}
