/*
 * Posts the page's login, logout, account and openWebsite messages to the mall window through
 * VendorStand, and reads back the last non-busy state push. Persistence is checked through
 * account-session.json and AccountSessionStore. Revocation is checked by calling the account API
 * directly with the old token.
 */
using System.IO;
using System.Threading;
using SelneZo;
using Xunit;

namespace Dratetra.Tests.Vendor
{
    /// <summary>Sign-in, sign-out and account state, posted to the mall window as the page posts them, against the stand-in sign-in service.</summary>
    [Collection("Vendor")]
    public sealed class AccountWindowTests
    {
        /// <summary>
        /// The JSON is built by string concatenation without escaping, so test passwords must not
        /// contain quotes or backslashes.
        /// </summary>
        private static string Login(VendorStand v, string password) =>
            v.PostForStatus("{\"type\":\"login\",\"email\":\"" + VendorStand.Email + "\",\"password\":\"" + password + "\"}");

        private static string Account(VendorStand v) => v.PostForStatus("{\"type\":\"account\"}");

        [Fact]
        public void Login_RefusesEmptyAndWrongPasswords_ThenSavesTheSession_AndTheWebsiteOpensWithAHandoff()
        {
            using var v = VendorStand.Enter();
            // An empty password gets an input prompt and a wrong one gets the server's error, and
            // neither leaves a session file.
            Assert.Contains("请输入邮箱和密码", Login(v, ""));
            Assert.Contains("登录失败：邮箱或密码错误。", Login(v, "wrong"));
            Assert.False(File.Exists(v.Data("account-session.json")));

            Assert.Contains("已登录：爱丽丝（" + VendorStand.Email + "）", Login(v, VendorStand.Password));
            Assert.Equal(VendorStand.Email, AccountSessionStore.Load().Email);
            // The opened website URL is visible only in the add-in log, where it must carry a
            // handoff query.
            v.PostForStatus("{\"type\":\"openWebsite\"}");
            Assert.Contains("url=" + v.Url + "/?handoff=", v.Log());
        }

        [Fact]
        public void Logout_PublishesTheLink_RevokesTheToken_AndClearsTheSession()
        {
            using var v = VendorStand.Enter();
            Login(v, VendorStand.Password);
            string token = AccountSessionStore.Load().Token;

            Assert.Contains("已退出登录", v.PostForStatus("{\"type\":\"logout\"}"));
            Assert.False(File.Exists(v.Data("account-session.json")));
            // After logout the server rejects the old token, so revocation reached the server and
            // did not just delete the local file.
            Assert.True(AccountApi.FetchProfileAsync(token, CancellationToken.None).GetAwaiter().GetResult().NeedsLogin);
            // Logout also publishes a link whose action is logout, readable from index 0.
            Assert.Equal("logout", AccountApi.PullLinkAsync(0, CancellationToken.None).GetAwaiter().GetResult().Action);
        }

        [Fact]
        public void Account_RedeemsAPulledLoginLink_ShowsTheProfile_AndSignsOutOnARefusedTokenOrALogoutLink()
        {
            using var v = VendorStand.Enter();
            // With no session, the window reports the signed-out state.
            Assert.Contains("text:'未登录',kind:'account'", Account(v));

            // The local website signs in and publishes the link; the window redeems its code for a session of its own.
            AccountLoginResult web = AccountApi.LoginAsync(VendorStand.Email, VendorStand.Password, CancellationToken.None).GetAwaiter().GetResult();
            // A login link published from a separate sign-in is picked up on the next account
            // message, which redeems it and saves a session with a different token.
            Assert.True(AccountApi.PublishLinkAsync(web.Token, "login", CancellationToken.None).GetAwaiter().GetResult().Ok);
            Assert.Contains("爱丽丝（" + VendorStand.Email + "） · 套餐 free · 会员未开通 · 余额 0 元", Account(v));
            Assert.NotEqual(web.Token, AccountSessionStore.Load().Token);

            // A published logout link signs the window out and removes the saved session.
            Assert.True(AccountApi.PublishLinkAsync(web.Token, "logout", CancellationToken.None).GetAwaiter().GetResult().Ok);
            Assert.Contains("text:'未登录',kind:'account'", Account(v));
            Assert.Null(AccountSessionStore.Load());

            // A session holding a token the server refuses is also treated as signed out and
            // deleted.
            AccountSessionStore.Save(new AccountSession { Token = "forged" });
            Assert.Contains("text:'未登录',kind:'account'", Account(v));
            Assert.Null(AccountSessionStore.Load());
        }
    }
}
