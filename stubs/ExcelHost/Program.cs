// Stand-in for the Excel program that loads the add-in: opens a workbook in the stand-in Excel, starts ThisAddIn, shows its ribbon, shuts it down on close.
using System;
using System.Windows.Forms;
using SelneZo;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    internal static class Program
    {
        /// <summary>ExcelHost.exe [book.xlsx]: the given workbook, or a new one.</summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            var app = new Excel.Application();
            try
            {
                if (args.Length > 0) app.Workbooks.Open(args[0]);
                else app.Workbooks.Add();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
            // The stand-in's own window (the sheet grid) is Excel's main window; its handle is App.Hwnd.
            var window = (Form)Control.FromHandle((IntPtr)app.Hwnd);
            var addin = new ThisAddIn(app);
            addin.Startup();
            var ribbon = new RibbonHost(addin.CreateRibbonExtensibilityObject());
            window.Controls.Add(ribbon.Bar);
            window.FormClosed += (s, e) => addin.Shutdown();
            Application.Run(window);
            return 0;
        }
    }
}
