/*
 * Lists the four value types a bulk-input run may hold.
 */
namespace Dratetra.Core.Common
{
    /// <summary>批量输入时一段相同内容的数据类型。</summary>
    public enum BulkRunKind
    {
        Text,
        Number,
        Date,
        Bool,
    }
}
