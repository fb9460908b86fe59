namespace Dratetra.Core.Common
{
    /// <summary>工作表概况：名称、已填单元格数、是否可见。</summary>
    public sealed record SheetState(string Name, int Filled, bool Visible);
}
