namespace Dratetra.Core.Services
{
    /// <summary>
    /// 激活态读取。
    /// </summary>
    public interface IActivationService
    {
        /// <summary>当前是否已激活且可用。</summary>
        bool IsLicensed { get; }
    }
}
