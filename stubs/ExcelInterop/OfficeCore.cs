// Stand-in for Microsoft.Office.Core's ribbon callbacks contract (the host program calls these; no Office here) and its command bars.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    /// <summary>Excel's built-in commands, asked only whether one is enabled: none is while a cell of the window is being edited.</summary>
    public class CommandBars
    {
        private readonly System.Func<bool> _editing;
        internal CommandBars(System.Func<bool> editing) { _editing = editing; }
        public bool GetEnabledMso(string idMso) => !_editing();
    }
}
