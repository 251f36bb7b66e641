using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Errors are counted per part name. A part that is switched off stays off for the rest of the
    /// session, because nothing here removes it from the set.
    /// </summary>
    internal static class SkaldGuard
    {
        private static readonly Dictionary<string, List<float>> _errors = new Dictionary<string, List<float>>();
        private static readonly HashSet<string> _off = new HashSet<string>();

        internal static bool On(string part) { return !_off.Contains(part); }

        // A failure anywhere in our code ends at the part that runs it: the
        // rest of the mod keeps going, the log says what happened, and a part
        // that keeps failing gets switched off for this session.
        internal static void Fail(string part, Exception e)
        {
            CompanionsPlugin.Log.LogWarning("[" + part + "] error: " + e.Message);
            // A part that is already off still gets its warning logged but is not counted again,
            // so the error and the on-screen notice appear only once per part.
            if (_off.Contains(part)) return;
            List<float> times;
            if (!_errors.TryGetValue(part, out times)) { times = new List<float>(); _errors[part] = times; }
            float now = Time.realtimeSinceStartup;
            times.Add(now);
            // The window is sliding. With failures at 0, 20, 40, 61 and 70 s, the entry at 0 is
            // gone by the time 70 arrives, so only four remain and the part stays on.
            times.RemoveAll(t => now - t > 60f);
            // Five failures within 60 s switch the part off, and the fifth one triggers it.
            if (times.Count < 5) return;
            _off.Add(part);
            // LogError instead of warning, and the stack trace of the last
            // failure included. Rare (one per part, only after 5 in a minute),
            // so no spam.
            CompanionsPlugin.Log.LogError("[Guard] Anomaly Detected - QuareTec " + part + " failed 5 times in a minute and switched itself OFF for this session (last error: " + e.GetType().Name + ": " + e.Message + "). The rest keeps running. Send this log.\n" + e.StackTrace);
            var l = Player.m_localPlayer;
            if (l != null) l.Message(MessageHud.MessageType.TopLeft,
                SkaldWrap.Wrap("Companion: '" + part + "' had repeated errors and was switched off for this session (see the companion log)."), 0, null);
        }

        // run one piece of optional work and survive its failure
        internal static void Run(string part, Action a) { if (_off.Contains(part)) return; try { a(); } catch (Exception e) { Fail(part, e); } }

        internal static string Report()
        {
            if (_off.Count == 0) return "all parts running";
            var bad = new List<string>(_off);
            return "switched off: " + string.Join(", ", bad.ToArray());
        }
    }

    internal static class SkaldSaid
    {
        // very recent own lines, so a remark right after speaking is recognised
        private static readonly List<Line> _lines = new List<Line>();
        private struct Line { public string Text; public float At; }

        internal static void Heard(UnityEngine.GameObject talker, string text)
        {
            try
            {
                if (talker == null || string.IsNullOrEmpty(text)) return;
                var c = talker.GetComponent<CompanionSetup>();
                var me = Player.m_localPlayer;
                if (c == null || me == null) return;
                // only the player's own companion
                var zn = talker.GetComponent<ZNetView>(); var z = zn != null ? zn.GetZDO() : null;
                // The ownership check only runs when a ZDO exists. Without one, the line is kept
                // anyway. Owner IDs are compared as strings.
                if (z != null && z.GetString(CompanionSetup.OwnerHash, "") != me.GetPlayerID().ToString()) return;
                string line = text.Replace("\n", " ").Trim();
                // Newlines are flattened and the text capped at 160 characters, so each remembered
                // line stays a single short line in the prompt.
                if (line.Length > 160) line = line.Substring(0, 160);
                // Saying the newest line again only refreshes its time, so repeats never push
                // older lines out.
                if (_lines.Count > 0 && _lines[_lines.Count - 1].Text == line)
                { var l = _lines[_lines.Count - 1]; l.At = UnityEngine.Time.realtimeSinceStartup; _lines[_lines.Count - 1] = l; return; }
                // At most three lines are kept; the oldest is dropped first.
                _lines.Add(new Line { Text = line, At = UnityEngine.Time.realtimeSinceStartup });
                while (_lines.Count > 3) _lines.RemoveAt(0);
            }
            catch (Exception) { }
        }

        internal static string Recent()
        {
            var sb = new System.Text.StringBuilder();
            float now = UnityEngine.Time.realtimeSinceStartup;
            foreach (var l in _lines)
            {
                float age = now - l.At;
                // Lines older than 90 s are skipped here but stay stored until newer lines push
                // them out.
                if (age > 90f) continue;
                // Double quotes become single quotes so each remembered line stays inside its own
                // pair of quotes.
                sb.Append(sb.Length > 0 ? "; " : "").Append('"').Append(l.Text.Replace("\"", "'")).Append("\" ").Append(age.ToString("F0")).Append(" s ago");
            }
            // This returns an empty string when nothing is recent, so callers can append the
            // result unconditionally.
            return sb.Length == 0 ? "" :
                "\nWhat YOU said out loud lately (your own words, quick remarks included, newest last): " + sb.ToString() +
                ". If the words you are answering react to one of these, continue that - never say you did not say it.";
        }
    }

    // companion remarks arrive via Chat.SetNpcText, so we can see what they
    // say without patching their speech.
    [HarmonyPatch(typeof(Chat), "SetNpcText")]
    internal static class SkaldSaidPatch
    {
        /// <summary>
        /// Heard swallows every exception, so a failure here never reaches the chat code.
        /// </summary>
        private static void Postfix(UnityEngine.GameObject talker, string text) { SkaldSaid.Heard(talker, text); }
    }
}
