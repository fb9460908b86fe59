/*
 * Checks two panel services against a live workbook. Perception events recorded after Start are
 * read through a sequence cursor and must come back as select, change, dblclick and rclick, in
 * that order. The spotlight toggle must add its conditional-format rule, put one on another sheet
 * once that sheet is activated, and remove the rules from both sheets when toggled off.
 */
using System.Linq;
using Dratetra.Core.Services;
using Microsoft.Office.Interop.Excel;
using SelneZo;
using Xunit;

namespace Dratetra.Tests.SelneZo
{
    /// <summary>What the AI panel sees of the user's work (perception events) and the spotlight toggle.</summary>
    [Collection("SelneZo")]
    public class PanelServiceTests
    {
        [Fact]
        public void Perception_QueuesSelectionsEditsAndClicks_ForTheAiPanel()
        {
            var b = new Book().Rows("A1", new object[] { "甲", 1.0 });
            PerceptionService.Start();
            // Draining from long.MaxValue is used only for the latest cursor it returns, so the
            // later drain sees just the events raised by the four actions below.
            long since = PerceptionService.DrainEventsSince(long.MaxValue).latest;
            b.R("B1").Select();
            b.R("B1").Value2 = 2.0;
            b.App.DoubleClick(b.R("A1"));
            b.App.RightClick(b.R("A1"));
            var events = PerceptionService.DrainEventsSince(since).events;
            // Each event is a JSON string, and its fourth quote-delimited piece is the first key's
            // value; for {"type":"select",...} that is select. struct and fmt events are ignored
            // so only these four types are compared.
            Assert.Equal(new[] { "select", "change", "dblclick", "rclick" }, events.Select(e => e.Split('"')[3]).Where(t => t != "struct" && t != "fmt"));
            Assert.Contains("\"address\":\"$B$1\"", events[0]);
            // The change event for the 2.0 written to B1 reports kind number.
            Assert.Contains("\"kind\":\"number\"", events.First(e => e.Contains("\"change\"")));
        }

        [Fact]
        public void Spotlight_TogglesTheRowColumnRule_OnTheActiveSheet()
        {
            var b = new Book().Rows("A1", new object[] { 1.0, 2.0 }, new object[] { 3.0, 4.0 });
            // A second sheet with one used cell lets the test see whether the rule reaches a sheet
            // that was not active at toggle time.
            var other = (Worksheet)b.Wb.Worksheets.Add();
            other.Range["C3"].Value2 = 1.0;
            b.R("A1").Select();
            // Toggle runs again in finally so a failed assertion does not leave the rule on for
            // later tests in the collection.
            SpotlightService.Toggle();
            try
            {
                Assert.True(SpotlightService.IsEnabled);
                FormatCondition rule = b.Ws.UsedRange.FormatConditions[1];
                Assert.True(SpotlightRules.IsSpotlightFormula(rule.Formula1));
                other.Activate();
                // After activation the other sheet holds exactly one rule.
                Assert.Equal(1, other.UsedRange.FormatConditions.Count);
            }
            finally { SpotlightService.Toggle(); }
            Assert.False(SpotlightService.IsEnabled);
            // Turning the spotlight off clears the rule from both sheets, not only the active one.
            Assert.Equal((0, 0), (b.Ws.UsedRange.FormatConditions.Count, other.UsedRange.FormatConditions.Count));
        }
    }
}
