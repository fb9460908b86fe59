/*
 * Recognizes exceptions showing that a module was built against a different client version, and
 * holds the message shown for them. FeatureRouter also uses that message when the catalog is
 * stale.
 */
using System;

namespace Dratetra.Core.Modules
{
    /// <summary>
    /// 模块执行失败文案分类。
    /// CLR 结构性异常优先，异常消息匹配兜底。
    /// </summary>
    public static class ModuleFailureText
    {
        public const string VersionMismatchMessage =
            "功能模块与当前客户端版本不匹配，请升级客户端或重新下载该模块。";

        private static readonly string[] ClrSignatures =
        {
            "未能从程序集", "中加载类型", "找不到方法", "找不到字段", "未找到字段",
            "Could not load type", "Method not found", "Field not found"
        };

        public static bool IsVersionMismatch(Exception ex)
        {
            // Walks the whole inner-exception chain, so a wrapper around a TypeLoadException still
            // counts.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is TypeLoadException || e is MissingMethodException || e is MissingFieldException)
                {
                    return true;
                }
                if (IsVersionMismatchMessage(e.Message))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsVersionMismatchMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }
            foreach (var sig in ClrSignatures)
            {
                // Matches case-insensitively as a substring against Chinese and English fragments
                // of CLR load-failure messages.
                if (message.IndexOf(sig, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
