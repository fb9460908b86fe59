/*
 * Fixtures for the SelneZoUi tests: a collection that runs them one at a time, and a ribbon
 * control object to pass to ribbon callbacks. TempHome points XDG_DATA_HOME at a fresh temp folder
 * so LocalApplicationData resolves there, and creates DratetraOffice inside it. On Dispose it
 * restores the previous value and deletes the folder.
 */
using System;
using System.IO;
using Xunit;

namespace Dratetra.Tests.SelneZoUi
{
    /// <summary>These tests move LocalApplicationData, so they run alone.</summary>
    [CollectionDefinition("SelneZoUi", DisableParallelization = true)]
    public sealed class SelneZoUiCollection { }

    /// <summary>A ribbon control as the host hands it to a callback.</summary>
    internal sealed class RibbonControl : Microsoft.Office.Core.IRibbonControl
    {
        public string Id { get; set; } = "";
        public string Tag { get; set; } = "";
        /// <summary>
        /// Always null here.
        /// </summary>
        public object Context => null;
    }

    /// <summary>A fresh temporary LocalApplicationData (XDG_DATA_HOME) per test.</summary>
    internal sealed class TempHome : IDisposable
    {
        /// <summary>
        /// Read in the field initializer, which runs before the constructor body changes the
        /// variable.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public TempHome()
        {
            Root = Path.Combine(Path.GetTempPath(), "selnezo-ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "DratetraOffice"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            // Fails at once if this runtime does not derive LocalApplicationData from
            // XDG_DATA_HOME.
            Assert.Equal(Root, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        }

        public string Root { get; }

        public string DataFile(string name) => Path.Combine(Root, "DratetraOffice", name);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            // An IOException leaves the folder behind instead of failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
