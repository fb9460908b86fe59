namespace SelneZo
{
    internal static partial class PerceptionService
    {
    }
}
