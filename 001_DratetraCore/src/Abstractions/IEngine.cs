/*
 * Marker contract for a calculation engine, exposing only its identifier.
 */
namespace Dratetra.Core.Abstractions
{
    /// <summary>计算引擎标记。</summary>
    public interface IEngine
    {
        string EngineId { get; }
    }
}
