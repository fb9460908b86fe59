/*
 * Data holders for the outcome of publishing or pulling an account link, each with a success flag
 * and error text, plus pull details.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using Dratetra.Core.Services;

namespace SelneZo
{
    internal sealed class AccountLinkPublishResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        /// <summary>
        /// Starts at -1 until a publish sets a revision.
        /// </summary>
        public long Revision { get; set; } = -1;
    }

    internal sealed class AccountLinkPullResult
    {
        public bool Ok { get; set; }
        public string Action { get; set; } = "none";
        public string Code { get; set; } = "";
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
        public long Revision { get; set; }
        public string Error { get; set; } = "";
        public bool Stale { get; set; }
    }
}
