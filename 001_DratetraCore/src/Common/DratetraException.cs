/*
 * Exception whose message is finished user-facing text; the second constructor also keeps the
 * underlying cause.
 */
using System;

namespace Dratetra.Core.Common
{
    /// <summary>业务异常：Message 是已写好的用户提示文案，原样展示。</summary>
    public class DratetraException : Exception
    {
        public DratetraException(string message) : base(message)
        {
        }

        public DratetraException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
