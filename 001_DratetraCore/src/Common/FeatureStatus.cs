namespace Dratetra.Core.Common
{
    /// <summary>
    /// 功能执行结果的状态。
    /// </summary>
    public enum FeatureStatus
    {
        /// <summary>功能成功完成。</summary>
        Success,

        /// <summary>输入不合法或前置条件不满足（空白区域、非数字输入等）。</summary>
        Failed,

        /// <summary>只是提示，不算成功也不算失败（如未识别到有效数字）。</summary>
        Info,

        /// <summary>同 <see cref="Success"/>。</summary>
        OK = Success,

        /// <summary>同 <see cref="Failed"/>。</summary>
        Error = Failed,

        /// <summary>被拦下未执行，同 <see cref="Failed"/>。</summary>
        Blocked = Failed,
    }
}
