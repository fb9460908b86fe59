/*
 * Thin JSON helpers that use a fresh JavaScriptSerializer per call, with MaxJsonLength raised to
 * int.MaxValue so large payloads pass the default limit.
 */
using System.Web.Script.Serialization;

namespace Dratetra.DemoBridge {
    internal static class Json {
        public static string Serialize(object value) {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Serialize(value);
        }

        public static object Deserialize(string text) {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.DeserializeObject(text);
        }
    }
}
