// Stand-in for WPS automation (there is no COM here): maps the WPS ProgIDs to in-memory application objects that record what is built and save it as a plain text listing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace WpsStandIn
{
    public static class WpsApps
    {
        public static object Create(string progId)
        {
            switch ((progId ?? "").ToUpperInvariant())
            {
                case "KWPP.APPLICATION": return new Kwpp.Application();
                case "KET.APPLICATION": return new Ket.Application();
                case "KWPS.APPLICATION": return new Kwps.Application();
                default: throw new ArgumentException("no WPS stand-in for ProgID " + progId);
            }
        }

        // The listing is what the real application would have saved, written as text to the named path.
        internal static void Write(string path, string what, string format, IEnumerable<string> lines)
        {
            var head = "# WPS stand-in listing: " + what + " saved as " + format + " (plain text, not an Office file)";
            File.WriteAllLines(path, new[] { head }.Concat(lines), new UTF8Encoding(false));
        }
    }

    /// <summary>What the three applications share: the properties OfficeCom.Connect sets and IsAlive reads.</summary>
    public abstract class App : Part
    {
        public object Visible { get => Get<object>(false); set => Set(value); }
        public object DisplayAlerts { get => Get<object>(true); set => Set(value); }
    }

    /// <summary>Workbooks and Documents: Add() opens a new, empty item.</summary>
    public abstract class Collection<T> where T : new()
    {
        internal readonly List<T> Items = new List<T>();

        public T Add()
        {
            var item = new T();
            Items.Add(item);
            return item;
        }
    }

    /// <summary>Character format of WPS 表格 ranges and WPS 文字 text; colours are BGR ints.</summary>
    public sealed class Font : Part
    {
        private readonly double _size;
        internal Font(double size) { _size = size; }

        public string Name { get => Get(""); set => Set(value); }
        public double Size { get => Get(_size); set => Set(value); }
        public bool Bold { get => Get(false); set => Set(value); }
        public int Color { get => Get(0); set => Set(value); }
    }

    /// <summary>An automation object whose properties keep what was set on them, in order, for the listing.</summary>
    public abstract class Part
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>();

        protected T Get<T>(T fallback, [CallerMemberName] string name = "")
        {
            return Props.TryGetValue(name, out var v) ? (T)v : fallback;
        }

        protected void Set(object value, [CallerMemberName] string name = "")
        {
            Props[name] = value;
        }

        // "prefix.Key=value" for each property that was set; colours (BGR ints) as #RRGGBB.
        internal string Describe(string prefix = "")
        {
            return string.Join(" ", Props.Select(kv => prefix + kv.Key + "=" + Format(kv.Key, kv.Value)));
        }

        internal static string Format(string key, object value)
        {
            if (value is int bgr && (key.EndsWith("Color", StringComparison.Ordinal) || key == "RGB"))
                return "#" + (bgr & 0xFF).ToString("X2") + ((bgr >> 8) & 0xFF).ToString("X2") + ((bgr >> 16) & 0xFF).ToString("X2");
            if (value is string s) return "\"" + s.Replace("\n", "\\n") + "\"";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static string Join(params string[] parts)
        {
            return string.Join(" ", parts.Where(p => p.Length > 0));
        }
    }
}
