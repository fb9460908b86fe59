/*
 * Exercises the account API and cloud OCR against the shared VendorStand, entered with using so
 * each test starts from cleared client data and restores the environment when it ends. Async calls
 * are blocked on with GetAwaiter().GetResult(). The OCR test sends one request through three
 * server states: no session, a session with zero balance, and a funded wallet.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Dratetra.Core.Ocr;
using SelneZo;
using Xunit;

namespace Dratetra.Tests.Vendor
{
    /// <summary>The account client and cloud OCR against the stand-in sign-in service and OCR server.</summary>
    [Collection("Vendor")]
    public sealed class AccountOcrTests
    {
        /// <summary>
        /// Always signs in with the fixed test email; only the password varies.
        /// </summary>
        private static AccountLoginResult Login(string password) =>
            AccountApi.LoginAsync(VendorStand.Email, password, CancellationToken.None).GetAwaiter().GetResult();

        [Fact]
        public void AccountApi_Login_Profile_Handoff_AndExchange()
        {
            using var v = VendorStand.Enter();
            AccountLoginResult bad = Login("wrong");
            Assert.False(bad.Ok);
            Assert.Equal("邮箱或密码错误。", bad.Error);

            AccountLoginResult ok = Login(VendorStand.Password);
            Assert.True(ok.Ok, ok.Error);
            Assert.Equal(("爱丽丝", VendorStand.Email), (ok.DisplayName, ok.Email));

            AccountProfileResult me = AccountApi.FetchProfileAsync(ok.Token, CancellationToken.None).GetAwaiter().GetResult();
            Assert.True(me.Ok, me.Error);
            Assert.Equal(("free", false, 0L), (me.Plan, me.MemberActive, me.BalanceCents));
            // An unknown token is reported as NeedsLogin rather than as a plain error.
            Assert.True(AccountApi.FetchProfileAsync("forged", CancellationToken.None).GetAwaiter().GetResult().NeedsLogin);

            AccountHandoffResult handoff = AccountApi.CreateHandoffAsync(ok.Token, CancellationToken.None).GetAwaiter().GetResult();
            Assert.True(handoff.Ok, handoff.Error);
            // The website base returned with the handoff must resolve to the server URL.
            Assert.Equal(v.Url, AccountApi.ResolveWebsiteBase(handoff.WebsiteBase));
            AccountLoginResult exchanged = AccountApi.ExchangeHandoffAsync(handoff.Code, CancellationToken.None).GetAwaiter().GetResult();
            Assert.True(exchanged.Ok, exchanged.Error);
            Assert.Equal(VendorStand.Email, exchanged.Email);
            // The exchange issues a fresh token. Exchanging the same code a second time fails, so
            // a handoff code works only once.
            Assert.NotEqual(ok.Token, exchanged.Token);
            Assert.False(AccountApi.ExchangeHandoffAsync(handoff.Code, CancellationToken.None).GetAwaiter().GetResult().Ok);
        }

        [Fact]
        public void CloudOcr_AsksForLogin_RefusesUnpaid_ThenReturnsTheDocPlanOnceATestSetsABalance()
        {
            using var v = VendorStand.Enter();
            string image = Path.Combine(v.StateDir, "hello.png");
            // Draws known black text on a white bitmap and saves it as a PNG in the server's state
            // folder, giving the OCR a predictable input.
            using (var bmp = new Bitmap(520, 120))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font("Droid Sans Fallback", 28))
            {
                g.Clear(Color.White);
                g.DrawString("Hello 123", font, Brushes.Black, 30, 30);
                bmp.Save(image, ImageFormat.Png);
            }
            // Backslashes are doubled so a Windows path stays a valid JSON string.
            string request = "{\"image_path\":\"" + image.Replace("\\", "\\\\") + "\",\"mode\":\"text\",\"output\":\"excel\"}";
            // Each analysis runs on the add-in's UI thread with a newly created module host.
            string Analyze() => v.Ui(() => VstoModuleHost.TryCreate().CloudOcrAnalyze(request));

            Assert.Contains("\"error_code\":\"login_required\"", Analyze());

            AccountLoginResult login = Login(VendorStand.Password);
            // Saving the session moves the next request past login_required and on to the balance
            // check.
            AccountSessionStore.Save(new AccountSession { Token = login.Token, Email = login.Email, ExpiresAt = login.ExpiresAt });
            string unpaid = Analyze();
            Assert.Contains("\"error_code\":\"insufficient_balance\"", unpaid);
            Assert.Contains("余额不足，请先充值（本次需 0.2 元，余额 0 元）", unpaid);

            // The wallet holds 100 for this email. The refusal above priced one call at 0.2, and
            // the balance afterwards is 80, so the amounts are in cents: 100 − 20 = 80.
            File.WriteAllText(Path.Combine(v.StateDir, "wallet.json"), "{\"" + VendorStand.Email + "\":100}");
            string json = Analyze();
            var doc = JsonMini.Parse(json);
            OcrDocPlan plan = OcrDocPlan.FromJson(doc["doc_plan"]);
            Assert.Contains("Hello", plan.Text);
            Assert.Contains("123", plan.Text);
            Assert.Equal(80, OcrUsage.FromJson(doc["usage"]).BalanceCents);
        }
    }
}
