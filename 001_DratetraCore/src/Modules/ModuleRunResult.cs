/*
 * Immutable success-or-failure outcome of running a module, created only through Ok, which carries
 * an empty message, or through Fail.
 */
namespace Dratetra.Core.Modules
{
    /// <summary>模块执行结果。</summary>
    public sealed class ModuleRunResult
    {
        public bool Success { get; }
        public string Message { get; }

        private ModuleRunResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public static ModuleRunResult Ok()
        {
            return new ModuleRunResult(true, "");
        }

        public static ModuleRunResult Fail(string message)
        {
            return new ModuleRunResult(false, message);
        }
    }
}
