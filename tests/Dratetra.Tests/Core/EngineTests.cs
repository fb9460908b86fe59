/*
 * Checks the amount, tax and place engines through their entry points: Chinese capital-amount
 * spelling in both directions, English amount wording, income-tax figures at tier edges, and
 * province and city taken from an ID number or an address. Each bad input is expected to raise
 * DratetraException.
 */
using Dratetra.Core.Common;
using Dratetra.Core.Engines;
using Xunit;

namespace Dratetra.Tests.Core
{
    public class EngineTests
    {
        [Theory]
        [InlineData("1234.5", "壹仟贰佰叁拾肆元伍角")]
        [InlineData("100", "壹佰元整")]
        [InlineData("100010.05", "壹拾万零壹拾元零伍分")]
        [InlineData("0.004", "零元整")]
        [InlineData("0.456", "肆角陆分")]
        [InlineData("200000000", "贰亿元整")]
        public void AmountCn_ToCn_And_Back(string amount, string cn)
        {
            var engine = new AmountCnEngine();
            decimal value = decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture);
            Assert.Equal(cn, engine.ToCn(value));
            // FromCn is expected to give the amount rounded half away from zero to two places, so
            // 0.004 comes back as 0.00 and 0.456 as 0.46, matching 零元整 and 肆角陆分 above.
            Assert.Equal(decimal.Round(value, 2, System.MidpointRounding.AwayFromZero), engine.FromCn(cn));
        }

        [Fact]
        public void AmountCn_AcceptsPrefixSuffix_AndRefusesBadInput()
        {
            var engine = new AmountCnEngine();
            // A 人民币 prefix and a trailing 整 are both tolerated, even after 角.
            Assert.Equal(1234.50m, engine.FromCn("人民币壹仟贰佰叁拾肆元伍角整"));
            Assert.Throws<DratetraException>(() => engine.ToCn(-1m));
            Assert.Throws<DratetraException>(() => engine.ToCn(AmountCnEngine.MaxAmount + 1m));
            // A spelling with no 元 and a digit left after the last unit must both throw.
            Assert.Throws<DratetraException>(() => engine.FromCn("壹仟贰佰"));
            Assert.Throws<DratetraException>(() => engine.FromCn("壹元伍角壹"));
            Assert.Throws<DratetraException>(() => engine.FromCn("  "));
        }

        [Fact]
        public void EnglishAmount_Words()
        {
            Assert.Equal("ONE THOUSAND TWO HUNDRED THIRTY-FOUR YUAN AND FIFTY-SIX FEN ONLY", EnglishAmountEngine.ToEnglish(1234.56m));
            // Amounts below one fen come out as zero yuan, and 0.05 drops the yuan part entirely.
            Assert.Equal("ZERO YUAN ONLY", EnglishAmountEngine.ToEnglish(0.001m));
            Assert.Equal("FIVE FEN ONLY", EnglishAmountEngine.ToEnglish(0.05m));
            Assert.Equal("ONE MILLION YUAN ONLY", EnglishAmountEngine.ToEnglish(1000000m));
            Assert.Throws<DratetraException>(() => EnglishAmountEngine.ToEnglish(-0.01m));
        }

        [Theory]
        [InlineData(5000, 0, 0)]
        [InlineData(10000, 2000, 90)]
        [InlineData(20000, 0, 1590)]
        [InlineData(100000, 10000, 23090)]
        public void Iit_TierBoundaries(decimal gross, decimal insurance, decimal tax)
        {
            // The expected figures agree with a 5,000 monthly deduction and progressive rates:
            // 10000 − 2000 − 5000 = 3000 at 3% gives 90, and 20000 − 5000 = 15000 gives 3000×3% +
            // 9000×10% + 3000×20% = 1590.
            Assert.Equal(tax, IitEngine.Calculate(gross, insurance));
        }

        [Fact]
        public void Iit_RefusesNegatives()
        {
            Assert.Throws<DratetraException>(() => IitEngine.Calculate(-1m, 0m));
            Assert.Throws<DratetraException>(() => IitEngine.Calculate(1m, -1m));
        }

        [Theory]
        [InlineData("44030119900101123X", "广东省", "深圳市")]
        [InlineData("110105199001011234", "北京市", "北京市")]
        [InlineData("广东省广州市天河区", "广东省", "广州市")]
        [InlineData("上海市浦东新区", "上海市", "上海市")]
        [InlineData("", "", "")]
        public void NativePlace_FromIdOrAddress(string text, string province, string city)
        {
            // Both 18-character IDs, one of them ending in X, and plain addresses are accepted. A
            // municipality gives the same name as province and city, and empty text gives two
            // empty strings.
            Assert.Equal((province, city), NativePlaceEngine.Extract(text));
        }
    }
}
