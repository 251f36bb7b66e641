/*
 * Keeps process-wide static notes for the companion's words (a rolling log of her lines and pickup
 * totals) and reads them back as joined strings; Bag and Surroundings store nothing and phrase the
 * live inventory or world at each call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>What she knows of the moment, for her words: her recent log lines (her journal), what she picked up, her bag, where she is.</summary>
    internal static class SkaldContext
    {
        private static readonly List<string> _journal = new List<string>();
        private static readonly Dictionary<string, int> _picked = new Dictionary<string, int>();

        /// <summary>Every own log line passes here; the newest 60 are kept.</summary>
        internal static void Feed(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            _journal.Add(line);
            // When the 61st line arrives, the one at index 0 goes.
            if (_journal.Count > 60) _journal.RemoveAt(0);
        }

        internal static void Moment(string what) { Feed("[Moment] " + what); }

        internal static string Journal(int n)
        {
            // With 60 lines and n = 10, from is 50 and the last 10 return; an n above the count
            // clamps from to 0 and returns all.
            int from = Mathf.Max(0, _journal.Count - n);
            return string.Join("\n", _journal.GetRange(from, _journal.Count - from).ToArray());
        }

        internal static string DeathReview()
        {
            var l = new List<string>();
            // Keeps [Death], [Attack] and [Protect] lines in journal order; none matching gives an
            // empty string.
            foreach (string s in _journal) if (s.Contains("[Death]") || s.Contains("[Attack]") || s.Contains("[Protect]")) l.Add(s);
            return string.Join("\n", l.ToArray());
        }

        internal static void NotePickup(string name, int count)
        {
            // A name seen for the first time leaves n at 0, so its first count starts the total.
            int n; _picked.TryGetValue(name, out n);
            _picked[name] = n + count;
        }

        internal static string Picked()
        {
            var l = new List<string>();
            foreach (var kv in _picked) l.Add(kv.Value + " " + kv.Key);
            return string.Join(", ", l.ToArray());
        }

        internal static string Bag(Humanoid h)
        {
            Inventory inv = h != null ? h.GetInventory() : null;
            if (inv == null || inv.NrOfItems() == 0) return "My bag is empty.";
            var counts = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                // Stacks are merged by localized display name: two stacks of 20 with the same name
                // read as 40 of it.
                string n = SkaldKnow.Localize(it.m_shared.m_name);
                int c; counts.TryGetValue(n, out c);
                counts[n] = c + it.m_stack;
            }
            var l = new List<string>();
            foreach (var kv in counts) l.Add(kv.Value + " " + kv.Key);
            return "In my bag: " + string.Join(", ", l.ToArray()) + ".";
        }

        /// <summary>"2* " for a two-star creature, "" for a plain one.</summary>
        internal static string StarsShort(Character c) { return c != null && c.GetLevel() > 1 ? (c.GetLevel() - 1) + "* " : ""; }

        internal static string Surroundings(CompanionSetup c, Player owner)
        {
            if (c == null) return "";
            string s = EnvMan.IsNight() ? "It is night." : "It is day.";
            if (owner != null) s += " Your owner is " + Vector3.Distance(c.transform.position, owner.transform.position).ToString("F0") + " m from you.";
            // who and what is around her, nearest first
            var seen = new List<KeyValuePair<float, string>>();
            foreach (Character ch in Character.GetAllCharacters())
            {
                // Skips her own body (compared by game object), the owner, who is already reported
                // by distance, and the dead.
                if (ch == null || ch.gameObject == c.gameObject || ch == owner || ch.IsDead()) continue;
                float d = Vector3.Distance(c.transform.position, ch.transform.position);
                Player pl = ch as Player;
                // Only those within 40 m count; creatures get a star prefix and lose the $enemy_
                // prefix of m_name.
                if (d <= 40f) seen.Add(new KeyValuePair<float, string>(d, (pl != null ? pl.GetPlayerName() : StarsShort(ch) + ch.m_name.Replace("$enemy_", "")) + " " + d.ToString("F0") + " m away"));
            }
            seen.Sort((a, b) => a.Key.CompareTo(b.Key));
            var names = new List<string>();
            // Sorted nearest first, so the cut keeps the 8 closest: with 12 in range, the 4
            // farthest are left out.
            for (int i = 0; i < seen.Count && i < 8; i++) names.Add(seen[i].Value);
            s += names.Count > 0 ? " You see: " + string.Join(", ", names.ToArray()) + "." : " You see nobody around you.";
            return s;
        }
    }
}
