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
    }
}
