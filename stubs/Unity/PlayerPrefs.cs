// Stands in for Unity's PlayerPrefs: the player's settings kept for the session.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public static float GetFloat(string key, float defaultValue) { return _floats.TryGetValue(key, out float v) ? v : defaultValue; }
        public static void SetFloat(string key, float value) { _floats[key] = value; }
        public static void Save() { }
    }
}
