namespace Dratetra.Core.Services
{
    public enum UpdateOutcome
    {
        /// <summary>
        /// Update states run from package checks, through waiting for the host and verifying, to
        /// committed or rolled back.
        /// </summary>
        None,

        BadPackage,

        SignatureFailed,

        WaitingHost,

        PendingVerify,

        Committed,

        RolledBack,

        /// <summary>本轮在进入编排前就结束（无 server / 探测失败 / manifest 无效 / 已隔离 / 异常）。</summary>
        Skipped,
    }
}
