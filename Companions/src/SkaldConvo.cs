using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Companions
{
    /// <summary>An open conversation with her: the lines of it, open for Brain.ConvoWindow seconds after the last.</summary>
    internal static class SkaldConvo
    {
        private static readonly List<string> _lines = new List<string>();
        private static float _lastAt = -9999f;

        internal static bool Open { get { return _lines.Count > 0 && Time.realtimeSinceStartup - _lastAt < (SkaldBrain.ConvoWindow != null ? SkaldBrain.ConvoWindow.Value : 120f); } }

        internal static void Add(string who, string said)
        {
            if (!Open) _lines.Clear();
            _lines.Add(who + ": " + said);
            if (_lines.Count > 12) _lines.RemoveAt(0);
            _lastAt = Time.realtimeSinceStartup;
        }

        internal static string Script() { return string.Join("\n", _lines.ToArray()); }

        /// <summary>The question, with the conversation so far when one is open.</summary>
        internal static string Prompt(string asker, string said)
        {
            if (!Open) return asker + " says: " + said;
            return "The conversation so far:\n" + Script() + "\nNow " + asker + " says: " + said;
        }
    }
}
