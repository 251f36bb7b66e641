// Stand-in for Unity's JsonUtility: an object's public fields to JSON text and back.
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_pretty = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        static readonly JsonSerializerOptions s_plain = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj) { return ToJson(obj, false); }
        /// <summary>
        /// Writes public properties as well as public fields, unlike Unity, which writes fields
        /// only.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) { return obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? s_pretty : s_plain); }
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, s_plain); }
    }
}
