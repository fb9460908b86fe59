/*
 * Starts ThisAddIn on a fresh Excel application under a TempHome, with the server URL on a local
 * port and no mall address. It checks that Startup installs Globals.ThisAddIn, and that every on*
 * and get* callback named in the ribbon XML is a public method of DratetraRibbon. It also checks
 * that the XML has 13 dynamic menus and that a confirmed clear can be undone and redone through
 * the ribbon. The finally block shuts the add-in down and restores the global and config values
 * the test changed.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Dratetra.Core.Services;
using SelneZo;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Dratetra.Tests.SelneZoUi
{
    [Collection("SelneZoUi")]
    public sealed class StartupTests
    {
        [Fact]
        public void Startup_SetsGlobals_RibbonCallbacksExist_AndUndoRedoAnAiClear()
        {
            var cfg = AppConfig.Load();
            string server = cfg.ServerUrl, mall = cfg.MallServerUrl;
            // Saved so the finally block can put back whatever add-in other tests had installed.
            ThisAddIn previous = Globals.ThisAddIn;
            using (new TempHome())
            {
                // No mall address: the catalog comes from the disk cache only, no network.
                cfg.ServerUrl = "http://127.0.0.1:9/";
                cfg.MallServerUrl = "";
                var app = new Excel.Application();
                app.Workbooks.Add();
                var ws = (Excel.Worksheet)app.ActiveSheet;
                var addin = new ThisAddIn(app);
                addin.Startup();
                try
                {
                    Assert.Same(addin, Globals.ThisAddIn);

                    var ribbon = (DratetraRibbon)addin.CreateRibbonExtensibilityObject();
                    var ui = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
                    // Attribute values such as those of onAction or getLabel are method names, and
                    // Distinct keeps each name once.
                    var callbacks = ui.Descendants().Attributes().Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")).Select(a => a.Value).Distinct().ToList();
                    Assert.Contains("OnCatItemClick", typeof(DratetraRibbon).GetMethods().Select(m => m.Name));
                    // GetMethod finds only public methods, so a callback name with no public
                    // method of that name fails here.
                    Assert.All(callbacks, name => Assert.NotNull(typeof(DratetraRibbon).GetMethod(name)));
                    Assert.Equal(13, ui.Descendants().Count(e => e.Name.LocalName == "dynamicMenu"));

                    ws.Range["A1"].Value2 = "甲";
                    ws.Range["B1"].Value2 = 2;
                    ws.Range["A1"].Select();
                    // confirmed is true, so the clear runs at once, and every push must report
                    // kind ok.
                    MallFormV2.Execute("clear", "A1:B1", null, null, null, null, true, (t, k) => Assert.Equal("ok", k));
                    Assert.Null(ws.Range["A1"].Value2);
                    ribbon.OnUndo(new RibbonControl { Id = "bUndo" });
                    // Undo through the ribbon puts back the cleared value.
                    Assert.Equal("甲", (string)ws.Range["A1"].Value2);
                    ribbon.OnRedo(new RibbonControl { Id = "bRedo" });
                    // Redo clears the range again, checked on B1.
                    Assert.Null(ws.Range["B1"].Value2);
                }
                finally
                {
                    addin.Shutdown();
                    Globals.ThisAddIn = previous;
                    cfg.ServerUrl = server;
                    cfg.MallServerUrl = mall;
                }
            }
        }
    }
}
