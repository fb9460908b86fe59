namespace Dratetra.Core.Common
{
    /// <summary>
    /// 功能执行结果 — 各功能统一返回此模型: 状态 + 消息 + 处理数 / 失败数。
    /// </summary>
    public sealed record FeatureResult(FeatureStatus Status, string Message, int Processed = 0, int Failed = 0)
    {
        /// <summary>执行成功 — 可带处理数 / 失败数。</summary>
        public static FeatureResult Ok(string message = "", int processed = 0, int failed = 0) =>
            new(FeatureStatus.Success, message, processed, failed);

        /// <summary>执行出错。</summary>
        public static FeatureResult Fail(string message) => new(FeatureStatus.Failed, message);

        /// <summary>提示信息。</summary>
        public static FeatureResult Info(string message) => new(FeatureStatus.Info, message);
    }
}
