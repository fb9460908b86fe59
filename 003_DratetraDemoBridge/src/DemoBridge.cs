/*
 * Declares the progress and builder callback shapes, plus an optional lookup from a socket
 * connection to a session number.
 */
namespace Dratetra.DemoBridge;

internal delegate void ProgressFn(string label, int percent, string note = null);

internal delegate BuildResult Builder(Spec spec, ProgressFn progress);

/// <summary>
/// 可选：连接来源查询接口。
/// </summary>
internal interface IClientSessionSource
{
    int? TryGetSession(System.Net.Sockets.Socket connection);
}
