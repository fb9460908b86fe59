using Dratetra.Core.Abstractions;

namespace SelneZo
{
    /// <summary>
    /// VSTO 模式下的外壳实现。
    /// Core 模块通过 IDratetraHost 与外壳通信，本类是 VSTO 对接点。
    /// </summary>
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
    }
}
