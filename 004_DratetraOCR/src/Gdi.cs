/*
 * Looks up System.Drawing types at runtime through reflection instead of referencing them at
 * compile time. The Types property builds one TypeSet on first use and publishes it through the
 * volatile _types field, taking the Gate lock only while it is still null. Resolve loads the
 * assembly by its full display name and fetches every type, wrapping any failure in
 * DratetraException. EnumValue turns a member name into a boxed value of one of the resolved enum
 * types, for callers that cannot name those enums directly.
 */
using System;
using System.Reflection;
using Dratetra.Core.Common;

namespace Dratetra.OCR
{
    /// <summary>
    /// 通过反射与延迟加载访问 System.Drawing。
    /// 避免在某些环境下因静态引用 Bitmap 等类型导致绑定失败。
    /// </summary>
    internal static class Gdi
    {
        private const string DrawingAssemblyName = "System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        private static readonly object Gate = new object();
        /// <summary>
        /// Volatile so a thread reading outside the lock sees either null or a fully built TypeSet.
        /// If Resolve throws, it stays null and the next access tries again.
        /// </summary>
        private static volatile TypeSet _types;

        internal sealed class TypeSet
        {
            public Type Bitmap;
            public Type Image;
            public Type Graphics;
            public Type Rectangle;
            public Type PixelFormat;
            public Type ImageLockMode;
            public Type BitmapData;
            public Type CompositingMode;
            public Type InterpolationMode;
            public Type PixelOffsetMode;
        }

        public static TypeSet Types
        {
            get
            {
                // Read the field once into a local so the null check and the return use the same
                // value.
                TypeSet t = _types;
                if (t != null) return t;
                lock (Gate)
                {
                    // Check again under the lock, because another thread may have finished Resolve
                    // while this one waited.
                    if (_types == null) _types = Resolve();
                    return _types;
                }
            }
        }

        /// <summary>
        /// Enum.Parse matches names case-sensitively and throws on a name the enum does not define.
        /// </summary>
        public static object EnumValue(Type enumType, string name)
        {
            return Enum.Parse(enumType, name);
        }

        private static TypeSet Resolve()
        {
            Assembly asm;
            try
            {
                asm = Assembly.Load(DrawingAssemblyName);
            }
            catch (Exception ex)
            {
                throw new DratetraException("图片读取组件加载失败，系统可能不完整（缺少 System.Drawing）。", ex);
            }

            try
            {
                // Passing true makes GetType throw rather than return null, so a returned TypeSet
                // never has a null field.
                return new TypeSet
                {
                    Bitmap = asm.GetType("System.Drawing.Bitmap", true),
                    Image = asm.GetType("System.Drawing.Image", true),
                    Graphics = asm.GetType("System.Drawing.Graphics", true),
                    Rectangle = asm.GetType("System.Drawing.Rectangle", true),
                    PixelFormat = asm.GetType("System.Drawing.Imaging.PixelFormat", true),
                    ImageLockMode = asm.GetType("System.Drawing.Imaging.ImageLockMode", true),
                    BitmapData = asm.GetType("System.Drawing.Imaging.BitmapData", true),
                    CompositingMode = asm.GetType("System.Drawing.Drawing2D.CompositingMode", true),
                    InterpolationMode = asm.GetType("System.Drawing.Drawing2D.InterpolationMode", true),
                    PixelOffsetMode = asm.GetType("System.Drawing.Drawing2D.PixelOffsetMode", true)
                };
            }
            catch (Exception ex)
            {
                throw new DratetraException("图片读取组件初始化失败。", ex);
            }
        }
    }
}
