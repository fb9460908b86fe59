/*
 * Plain result types for login, profile and handoff calls. Ok tells success and Error carries the
 * message. Every string defaults to empty so readers need no null checks, and BalanceCents starts
 * at -1.
 */
namespace SelneZo
{
    internal sealed class AccountLoginResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string Token { get; set; } = "";
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
    }

    internal sealed class AccountProfileResult
    {
        public bool Ok { get; set; }
        public bool NeedsLogin { get; set; }
        public string Error { get; set; } = "";
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Plan { get; set; } = "";
        public bool MemberActive { get; set; }
        public string MemberExpiresAt { get; set; } = "";
        /// <summary>-1 表示余额未知。</summary>
        public long BalanceCents { get; set; } = -1;
    }

    internal sealed class AccountHandoffResult
    {
        public bool Ok { get; set; }
        public bool NeedsLogin { get; set; }
        public string Error { get; set; } = "";
        public string Code { get; set; } = "";
        public string WebsiteBase { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
    }
}
