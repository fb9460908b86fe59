namespace Dratetra.Core.Common;

/// <summary>
/// 范围快照数据：值矩阵 + 原始数字格式 + 二维格式矩阵。
/// </summary>
public sealed record RangeSnapshotData(object?[,] Values, string? NumberFormat = null, string?[,]? Formats = null);
