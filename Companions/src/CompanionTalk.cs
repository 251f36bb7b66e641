using System;
using System.Reflection;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Her voice: a line over her head (Chat's NPC text), picked from SpeechConfig by situation, at
    /// most one line per few seconds unless it matters.
    /// </summary>
    public class CompanionTalk : MonoBehaviour
    {
        internal const float MinGap = 6f;
        private float _nextLine;

        /// <summary>A line for this situation (a SpeechConfig key: "called", "revived", "dungeon", "recipe"...).</summary>
        internal static void Bark(GameObject go, string key)
        {
            CompanionTalk t = go != null ? go.GetComponent<CompanionTalk>() : null;
            if (t == null) return;
            string[] lines = Lines(key);
            if (lines == null || lines.Length == 0) return;
            t.Say(lines[UnityEngine.Random.Range(0, lines.Length)], false);
        }

        private static string[] Lines(string key)
        {
            FieldInfo f = typeof(SpeechConfig).GetField(key ?? "", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return f != null && f.FieldType == typeof(string[]) ? (string[])f.GetValue(SpeechConfig.Instance) : null;
        }

        /// <summary>Says text over her head; an important line is said even right after another.</summary>
        internal void Say(string text, bool important)
        {
            if (string.IsNullOrEmpty(text) || (!important && Time.time < _nextLine)) return;
            _nextLine = Time.time + MinGap;
            string name = GetComponent<Character>()?.m_name ?? "Companion";
            if (Chat.instance != null) Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, 5f, "", text, false);
            CompanionsPlugin.Log.LogInfo("[Talk] " + name + ": " + text);
        }
    }
}
