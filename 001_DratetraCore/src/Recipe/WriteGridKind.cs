namespace Dratetra.Core.Recipe
{
    /// <summary>把功能输出写到目标区域的方式。</summary>
    public enum WriteGridKind
    {
        /// <summary>按网格写出输出。</summary>
        Grid,

        /// <summary>标量输出。</summary>
        Scalar,

        /// <summary>输出维度与目标区域不符。</summary>
        Mismatch,

        /// <summary>同 <see cref="Mismatch"/>。</summary>
        TooLarge = Mismatch,
    }
}
