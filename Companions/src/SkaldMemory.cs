using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Companions
{
    /// <summary>
    /// A skald never forgets. This is the companion's long-term memory: every
    /// important thing that happens is appended to a diary file next to the
    /// plugin, one line with a time and a date, the days that are long past get
    /// condensed into one summary line per day, and before every answer the
    /// relevant memories are found and read to the model, so a question about
    /// yesterday gets yesterday's answer.
    ///
    /// It records events itself - the mod's own log lines, the fights you win
    /// together, and every two seconds a check whether a biome is seen for the
    /// first time. Every memory is written at once, so a game crash loses nothing.
    /// </summary>
    internal static class SkaldMemory
    {
        /// <summary>A companion's diary. One JSON line per memory on disk.</summary>
        private sealed class Diary
        {
            public long Id;
            public string File;
            public string DaysFile;
            public readonly List<Entry> Entries = new List<Entry>();
            /// <summary>One condensed line per day that has already happened.</summary>
            public readonly List<string> Days = new List<string>();
            /// <summary>
            /// This holds the dates, as yyyy-MM-dd, that already have a line in the days file, and
            /// is rebuilt from it on load.
            /// </summary>
            public readonly HashSet<string> SummarisedDays = new HashSet<string>();
            public readonly HashSet<string> Biomes = new HashSet<string>();
            public readonly HashSet<string> People = new HashSet<string>();
            /// <summary>
            /// This is the Time.time at which the next hourly summary may be written.
            /// </summary>
            public float NextBrain;
            public string LastBrain = "";
        }

        /// <summary>A memory line as it sits in the diary.</summary>
        internal sealed class Entry
        {
            public DateTime When;
            public string Kind;
            public string Text;
            public string Low;
        }

        private static readonly Dictionary<long, Diary> _diaries =
            new Dictionary<long, Diary>();

        // The mod's own log, fed a line at a time. It is drained by Tick
        // on the game thread.
        private static readonly Queue<string> _feed = new Queue<string>();
        private static readonly object _lock = new object();

        // Entries keep their own timestamps - they must not follow the
        // computer's culture.
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>One line of a diary file: {"t":time,"k":kind,"x":text}.</summary>
        private static readonly Regex _line = new Regex(@"^\{""t"":""([^""]*)"",""k"":""([^""]*)"",""x"":""((?:[^""\\]|\\.)*)""\}$");

        private static string Dir()
        {
            // Each world gets its own folder, named by its UID. Without a running ZNet the folder
            // is "world".
            string path = Path.Combine(
                Path.GetDirectoryName(typeof(SkaldMemory).Assembly.Location),
                "brains",
                ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "world");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A string as it goes into a JSON file - never a control character in there.</summary>
        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder();
            foreach (char c in s)
            {
                // Quotes and backslashes get a backslash in front, and control characters,
                // newlines among them, are dropped. Each memory stays on one line that _line can
                // match, so a"b is written as a\"b.
                if (c == '"' || c == '\\') b.Append('\\');
                if (c < ' ') continue;
                b.Append(c);
            }
            return b.ToString();
        }

        private static Diary Open(ZDO z)
        {
            long id = SkaldSoul.FileId(z);
            Diary d;
            // Each id's files are read only once. Later calls use the cached diary.
            if (_diaries.TryGetValue(id, out d)) return d;
            d = new Diary { Id = id };
            string dir = Dir();
            d.File = Path.Combine(dir, "diary_" + id + ".jsonl");
            d.DaysFile = Path.Combine(dir, "diary_" + id + "_days.jsonl");
            try
            {
                if (File.Exists(d.File))
                {
                    foreach (string raw in File.ReadAllLines(d.File))
                    {
                        Match m = _line.Match(raw);
                        if (!m.Success) continue;
                        DateTime t;
                        // If the time does not parse, t is left at DateTime.MinValue. The entry is
                        // still kept and is grouped under that date when days are summarised.
                        DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", IC,
                                               DateTimeStyles.None, out t);
                        // This undoes the escaping JsonEscape does when writing.
                        string x = Regex.Unescape(m.Groups[3].Value);
                        Entry en = new Entry { When = t, Kind = m.Groups[2].Value, Text = x,
                                               Low = x.ToLowerInvariant() };
                        d.Entries.Add(en);
                        if (en.Kind == "place" && x.StartsWith("First time in the ", StringComparison.Ordinal))
                            d.Biomes.Add(x.Substring(18).Split(' ')[0]);
                        if (en.Kind == "people")
                            d.People.Add(x.Split(' ')[0]);
                    }
                }
                if (File.Exists(d.DaysFile))
                    foreach (string raw in File.ReadAllLines(d.DaysFile))
                    {
                        Match m = _line.Match(raw);
                        if (!m.Success) continue;
                        // The first ten characters of the time are the yyyy-MM-dd date. A shorter
                        // time field throws here and ends loading in the catch below.
                        d.Days.Add(m.Groups[1].Value.Substring(0, 10) + ": " +
                                   Regex.Unescape(m.Groups[3].Value));
                        d.SummarisedDays.Add(m.Groups[1].Value.Substring(0, 10));
                    }
                CompanionsPlugin.Log.LogInfo("[Memory] diary opened: " + d.Entries.Count +
                                             " memories, " + d.Days.Count + " day summaries (" + d.File + ")");
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogWarning("[Memory] diary unreadable (" + e.Message +
                                                ") - new memories still get written");
            }
            // The diary is cached even if reading failed, so later memories are still appended to
            // the same file. Anything read before the failure stays in memory.
            _diaries[id] = d;
            // Past days that are missing from the days file are condensed as soon as the diary is
            // loaded.
            SummariseOldDays(d);
            return d;
        }

        /// <summary>
        /// One memory, with the time and the date, appended to the diary
        /// file at once.
        /// </summary>
        internal static void Add(ZDO z, string kind, string text)
        {
            if (z == null || string.IsNullOrEmpty(text)) return;
            try
            {
                Diary d = Open(z);
                Entry e = new Entry { When = DateTime.Now, Kind = kind,
                                      Text = text.Replace("$enemy_", "").Replace("$item_", "").Replace("$piece_", ""),
                                      Low = "" };
                e.Low = e.Text.ToLowerInvariant();
                d.Entries.Add(e);
                // time, date and kind are always on the line itself, so nothing
                // has to be kept in pace with a separate index file.
                File.AppendAllText(d.File, "{\"t\":\"" + e.When.ToString("yyyy-MM-dd HH:mm:ss", IC) +
                                   "\",\"k\":\"" + kind + "\",\"x\":\"" + JsonEscape(e.Text) + "\"}\n");
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogWarning("[Memory] could not write a memory: " + e.Message);
            }
        }

        /// <summary>
        /// The mod's own event log, piped in here: every death, reflection,
        /// job change and build. Only the ones that are the companion's own
        /// story go in the diary - the rest stays in the log and never
        /// becomes a memory.
        /// </summary>
        internal static void Feed(string text)
        {
            if (string.IsNullOrEmpty(text) || text[0] != '[') return;
            // "[Cook]" is too broad - it would take the watch ticks too. Only the
            // ones that say something was taken off the station go in the diary.
            if (!(text.StartsWith("[Death]", StringComparison.Ordinal) ||
                  text.StartsWith("[Learn] good fight", StringComparison.Ordinal) ||
                  text.StartsWith("[Life] chose", StringComparison.Ordinal) ||
                  text.StartsWith("[Life] can't work", StringComparison.Ordinal) ||
                  text.StartsWith("[Home] catch-up", StringComparison.Ordinal) ||
                  text.StartsWith("[Home] built", StringComparison.Ordinal) ||
                  text.StartsWith("[Brain] rescue", StringComparison.Ordinal) ||
                  text.StartsWith("[Command]", StringComparison.Ordinal) ||
                  (text.StartsWith("[Cook|", StringComparison.Ordinal) && text.Contains("off the station")))) return;
            // The queue holds at most 500 lines, and anything beyond that is dropped until Tick
            // drains it. The lock pairs with the drain in Tick.
            lock (_lock) if (_feed.Count < 500) _feed.Enqueue(text);
        }

        /// <summary>
        /// A log line, in the words of the companion herself. The kind is
        /// returned too, so the diary stays easy to search for a single thing.
        /// </summary>
        private static string Translate(string t, out string kind)
        {
            kind = "note";
            int nl = t.IndexOf('\n');
            // For a multi-line entry, only the first line becomes the memory.
            if (nl > 0) t = t.Substring(0, nl);     // only the first line of a reflection
            if (t.StartsWith("[Death]"))
            {
                kind = "death";
                // "[Death] " is eight characters long.
                return "I died. " + t.Substring(8).Replace(" died.", "").Trim();
            }
            if (t.StartsWith("[Learn] good fight"))
            {
                kind = "watched";
                // "[Learn] " is eight characters, so the text keeps "good fight".
                return "I watched you win a fight: " + t.Substring(8);
            }
            if (t.StartsWith("[Life] chose"))
            {
                kind = "job";
                int i = t.IndexOf(" | all:");
                // "[Life] chose " is 13 characters. Everything from " | all:" onwards is left out.
                return "I chose to work on " + (i > 0 ? t.Substring(13, i - 13) : t.Substring(13));
            }
            if (t.StartsWith("[Life] can't work"))
            {
                kind = "job";
                int i = t.IndexOf(" | all:");
                // "[Life] can't work " is 18 characters.
                return "I could not work: " + (i > 0 ? t.Substring(18, i - 18) : t.Substring(18));
            }
            if (t.StartsWith("[Home] catch-up"))
            {
                kind = "work";
                return "While my owner was away: " + t.Substring(16);
            }
            if (t.StartsWith("[Home] built"))
            {
                kind = "work";
                return "I " + t.Substring(7);
            }
            if (t.StartsWith("[Brain] rescue"))
            {
                kind = "rescue";
                // "[Brain] rescue " is 15 characters.
                return "I got into trouble and was rescued: " + t.Substring(15);
            }
            if (t.StartsWith("[Command]"))
            {
                kind = "order";
                // "[Command] " is ten characters.
                return "Order: " + t.Substring(10);
            }
            if (t.StartsWith("[Cook|"))
            {
                kind = "work";
                int i = t.IndexOf("] ");
                return "Cooking: I " + (i > 0 ? t.Substring(i + 2) : t);
            }
            return t;
        }

        /// <summary>
        /// The things that change with the place rather than with a fight: a
        /// biome that has not been stood in together before, and - once an hour
        /// - this companion's own summary of herself. Every two seconds is often
        /// enough.
        /// </summary>
        private static float _next;

        internal static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 2f;
            CompanionSetup mine;
            ZDO z;
            if (Player.m_localPlayer == null || !SkaldLearn.MyCompanion(out mine, out z)) return;

            // Everything the mod's own log said since the last tick, in the
            // words of the companion herself - this is what lets her remember
            // what just happened and say it back to her owner.
            List<string> drained = null;
            lock (_lock)
                if (_feed.Count > 0)
                {
                    // The lines are copied and the queue is cleared under the lock, and the
                    // writing happens outside it, so Feed is never held up by file access.
                    drained = new List<string>(_feed);
                    _feed.Clear();
                }
            if (drained != null)
                foreach (string raw in drained)
                {
                    string kind, text = Translate(raw, out kind);
                    Add(z, kind, text);
                    if (kind == "death")
                    {
                        // A skald looks at what killed her, so she can say it
                        // back to her owner.
                        string review = SkaldContext.DeathReview();
                        // The review is written right after the death, so the two sit next to each
                        // other in the diary.
                        Add(z, "review", review);
                        CompanionsPlugin.Log.LogInfo("[Memory] " + review);
                    }
                }

            Diary d = Open(z);
            try
            {
                Vector3 p = mine.transform.position;
                string biome = Heightmap.FindBiome(p).ToString();
                // Add on the set returns false for a biome already known, so each biome gives only
                // one "place" memory per diary.
                if (biome != "None" && d.Biomes.Add(biome))
                    Add(z, "place", "First time in the " + biome + " (at " + p.x.ToString("F0") +
                                    ", " + p.z.ToString("F0") + ") together with " +
                                    Player.m_localPlayer.GetPlayerName() + ".");
                if (Time.time >= d.NextBrain)
                {
                    // NextBrain starts at zero, so the first tick writes a summary, then one an
                    // hour at most. It is not saved, so a reload starts the clock again.
                    d.NextBrain = Time.time + 60f * 60f;
                    string s = SkaldMind.Summary(z);
                    // A summary identical to the last one, or one built from no moments, is not
                    // written.
                    if (s != d.LastBrain && !s.Contains("from 0 moments"))
                    {
                        d.LastBrain = s;
                        Add(z, "brain", s);
                    }
                }
                // This runs every tick so that a day is condensed soon after midnight. Days
                // already in SummarisedDays are skipped, so each day is written once.
                SummariseOldDays(d);
            }
            catch (Exception e) { SkaldGuard.Fail("Memory", e); }
        }

        // ------- events -------

        /// <summary>You killed something - every companion of yours that was fighting it remembers the fight.</summary>
        internal static void OnEnemyDied(Character enemy)
        {
            try
            {
                if (Player.m_localPlayer == null || enemy == null) return;
                foreach (CompanionSetup c in CompanionSetup.AllCompanions)
                {
                    if (c == null) continue;
                    ZDO z;
                    if (!SkaldTrace.Own(c, out z)) continue;
                    CompanionCombatAI a = c.GetComponent<CompanionCombatAI>();
                    // Only a companion whose current target was this enemy remembers the fight.
                    if (a == null || a.TargetCreature != enemy) continue;
                    Character ch = c.GetComponent<Character>();
                    string health = ch != null ? (ch.GetHealthPercentage() * 100f).ToString("F0") + "% health left"
                                                : "";
                    string biome = Heightmap.FindBiome(c.transform.position).ToString();
                    // The day summary groups fights by the first word after "We beat a", so the
                    // start of this sentence must stay as it is.
                    Add(z, "fight", "We beat a " + SkaldContext.StarsShort(enemy) + enemy.m_name.Replace("$enemy_", "") +
                        " in the " + biome + ", I fought it with " +
                        (c.GetComponent<Humanoid>()?.GetCurrentWeapon()?.m_shared?.m_name ?? "my fists").Replace("$item_", "") +
                        ", " + health + ".");
                }
            }
            catch { }
        }

        /// <summary>A conversation with the companion - said aloud, or by herself when nobody is there.</summary>
        internal static void OnChat(ZDO z, string asker, bool owner, string said, string reply)
        {
            if (z == null) return;
            Diary d = Open(z);
            // A first-time visitor is recorded only for people other than the owner, and only once
            // per name in the set.
            if (!owner && d.People.Add(asker))
                Add(z, "people", asker + " talked to me for the first time.");
            if (said.StartsWith("(Nobody asked", StringComparison.Ordinal))
                Add(z, "remark", "I said by myself: \"" + reply + "\"");
            else
                Add(z, "chat", asker + " said: \"" + said + "\" - I answered: \"" + reply + "\"");
        }

        /// <summary>
        /// The days that are over get condensed into one line each, and the
        /// latest of them become a part of every talk - "yesterday" is in there,
        /// properly.
        /// </summary>
        private static void SummariseOldDays(Diary d)
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            Dictionary<string, List<Entry>> byDay = new Dictionary<string, List<Entry>>();
            foreach (Entry e in d.Entries)
            {
                string day = e.When.ToString("yyyy-MM-dd");
                // Today is left out because it is not over yet.
                if (day == today || d.SummarisedDays.Contains(day)) continue;
                List<Entry> l;
                if (!byDay.TryGetValue(day, out l)) { l = new List<Entry>(); byDay[day] = l; }
                l.Add(e);
            }
            foreach (KeyValuePair<string, List<Entry>> kv in byDay)
            {
                Dictionary<string, int> fights = new Dictionary<string, int>();
                int deaths = 0, talks = 0, watched = 0, jobs = 0;
                int built = 0, cooked = 0, visits = 0, raids = 0, sawDie = 0;
                List<string> biomes = new List<string>();
                string away = "";
                foreach (Entry e in kv.Value)
                {
                    switch (e.Kind)
                    {
                        case "fight":
                            Match fm = Regex.Match(e.Text, @"We beat a (\S+)");
                            string who = fm.Success ? fm.Groups[1].Value : "enemy";
                            // On a miss, TryGetValue leaves c at zero, so the first fight against
                            // a kind of enemy counts as one.
                            int c; fights.TryGetValue(who, out c); fights[who] = c + 1;
                            break;
                        case "death": deaths++; break;
                        case "chat": talks++; break;
                        case "watched": watched++; break;
                        case "job": jobs++; break;
                        case "saw":
                            if (e.Text.Contains(" died - killed by")) sawDie++;
                            else if (e.Text.StartsWith("A raid")) raids++;
                            else if (e.Text.EndsWith("came by.")) visits++;
                            break;
                        case "place": biomes.Add(e.Text.Replace("First time in the ", "").Split(' ')[0]); break;
                        case "work":
                            if (e.Text.StartsWith("I built")) built++;
                            else if (e.Text.StartsWith("Cooking")) cooked++;
                            else if (e.Text.StartsWith("While my owner was away")) away = e.Text;
                            break;
                    }
                }
                StringBuilder b = new StringBuilder();
                if (fights.Count > 0)
                {
                    b.Append("Fights won: ");
                    foreach (KeyValuePair<string, int> f in fights) b.Append(f.Value + " " + f.Key + ", ");
                    // This removes the trailing ", " after the last enemy.
                    b.Length -= 2;
                    b.Append(". ");
                }
                if (deaths > 0) b.Append("I died " + deaths + " time(s). ");
                if (sawDie > 0) b.Append("My owner died " + sawDie + " time(s). ");
                if (raids > 0) b.Append(raids + " raid(s). ");
                if (visits > 0) b.Append(visits + " visit(s) from other players. ");
                if (watched > 0) b.Append("I learned from " + watched + " of your fights. ");
                if (biomes.Count > 0) b.Append("First time in: " + string.Join(", ", biomes.ToArray()) + ". ");
                if (built > 0) b.Append("Built " + built + " thing(s) at home. ");
                if (cooked > 0) b.Append("Cooked " + cooked + " time(s). ");
                if (jobs > 0) b.Append(jobs + " job change(s). ");
                if (away.Length > 0) b.Append(away + " ");
                if (talks > 0) b.Append("We talked " + talks + " time(s).");
                // Trim removes the space left after the last part of the line. A day with no
                // counted event still gets a line.
                string line = b.Length > 0 ? b.ToString().Trim() : "A quiet day.";
                // The day line reuses the entry format with the time 23:59:59, so Open reads it
                // back through the same regex and takes the first ten characters as the date. A
                // failed write is swallowed, but the day is still marked as done for this session.
                try { File.AppendAllText(d.DaysFile, "{\"t\":\"" + kv.Key + " 23:59:59\",\"k\":\"day\",\"x\":\"" + JsonEscape(line) + "\"}\n"); }
                catch { }
                d.Days.Add(kv.Key + ": " + line);
                d.SummarisedDays.Add(kv.Key);
            }
        }

        // ------- notes: "you should remember this" -------

        /// <summary>The notes the owner has asked this character to keep, in order.</summary>
        internal static List<string> Notes(ZDO z)
        {
            Diary d = Open(z);
            List<string> list = new List<string>();
            foreach (Entry e in d.Entries)
            {
                // Removing before adding keeps one copy of a note that was given again, moved to
                // the end. An "unnote" removes it, so the list is ordered by when each note was
                // last given.
                if (e.Kind == "note") { list.Remove(e.Text); list.Add(e.Text); }
                else if (e.Kind == "unnote") list.Remove(e.Text);
            }
            return list;
        }

        internal static string AddNote(ZDO z, string note)
        {
            // A note already kept is not written again.
            if (Notes(z).Contains(note)) return "I already remember that: " + note;
            Add(z, "note", note);
            CompanionsPlugin.Log.LogInfo("[Memory] new note from the owner: " + note);
            return "I'll remember: " + note;
        }

        /// <summary>Which note the words mean - the one with the most of the same words in it.</summary>
        internal static string ForgetNote(ZDO z, string words)
        {
            List<string> notes = Notes(z);
            if (notes.Count == 0) return "I have no notes from you to forget.";
            string best = null;
            int bestScore = 0;
            string[] w = words.ToLowerInvariant().Split(new char[] { ' ', ',', '.' },
                                                        StringSplitOptions.RemoveEmptyEntries);
            foreach (string n in notes)
            {
                string low = n.ToLowerInvariant();
                int s = 0;
                // Only words of three letters or more count, each once, for being contained
                // anywhere in the note.
                foreach (string x in w) if (x.Length >= 3 && low.Contains(x)) s++;
                // An exact match of the whole phrase always wins over a note that only shares
                // words with it.
                if (low == words.ToLowerInvariant()) s += 100;
                // The comparison is strict, so on a tie the earlier note is kept. A note with no
                // shared word is never chosen.
                if (s > bestScore) { bestScore = s; best = n; }
            }
            if (best == null) return "I couldn't find a note like that. Ask me \"what do you remember\".";
            Add(z, "unnote", best);
            CompanionsPlugin.Log.LogInfo("[Memory] note forgotten on request: " + best);
            return "Forgotten: " + best;
        }

        internal static string ListNotes(ZDO z)
        {
            List<string> notes = Notes(z);
            if (notes.Count == 0) return "You haven't asked me to remember anything yet.";
            return "You asked me to remember: " + string.Join(" | ", notes.ToArray());
        }

        // ------- finding the memories a question is about -------

        /// <summary>Words a question is full of that point at nothing.</summary>
        private static readonly HashSet<string> Stop = new HashSet<string>(new string[] {
            "the","and","you","your","are","was","were","what","did","does","how","why","who","when",
            "have","has","had","that","this","with","for","from","can","will","would","about","there",
            "they","them","then","just","like","any","all","out","get","got","not","but","yes","hey","hello" });

        /// <summary>
        /// The memories that matter for this question: all of the diary is
        /// searched, the words the owner used are matched against the words
        /// of every memory (so an old story still comes back), the day
        /// summaries tell the shape of the whole, and most recent is the
        /// tie-breaker. A question about "yesterday" gets one day summary more.
        /// </summary>
        internal static string Recall(ZDO z, string question)
        {
            if (z == null) return "";
            Diary d = Open(z);
            if (d.Entries.Count == 0 && d.Days.Count == 0)
                return "Long-term memory: nothing yet - this is the start of your life together.\n";

            string q = (question ?? "").ToLowerInvariant();
            List<string> words = new List<string>();
            foreach (string w in Regex.Split(q, "[^a-z0-9]+"))
                if (w.Length >= 3 && !Stop.Contains(w))
                    words.Add(w.Length > 5 ? w.Substring(0, w.Length - 1) : w);

            // The owner also means a kind of event - "why did you die" is about something she
            // was in, not just the word die - so the kind of memory is part of the match.
            Dictionary<string, string> map = new Dictionary<string, string>
            {
                {"die","death"},{"dead","death"},{"death","death"},
                {"built","work"},{"build","work"},{"cook","work"},{"away","work"},{"gone","work"},{"while","work"},
                {"fight","fight"},{"kill","fight"},{"beat","fight"},
                {"where","place"},{"biome","place"},
                {"said","chat"},{"talk","chat"},{"told","chat"},
                {"job","job"},{"work","job"},
                {"learn","watched"},{"brain","brain"},
                {"saw","saw"},{"died","saw"},{"raid","saw"},{"skill","saw"},{"visit","saw"},{"storm","saw"}
            };
            HashSet<string> kinds = new HashSet<string>();
            foreach (KeyValuePair<string, string> m in map)
                if (q.Contains(m.Key)) kinds.Add(m.Value);
            bool today = q.Contains("today"), yesterday = q.Contains("yesterday");
            string t = DateTime.Now.ToString("yyyy-MM-dd");
            // Every memory is scored and only the best hits are written into one
            // answer. Across the scored ones recency breaks ties.
            List<KeyValuePair<float, Entry>> scored = new List<KeyValuePair<float, Entry>>();
            for (int i = 0; i < d.Entries.Count; i++)
            {
                Entry e = d.Entries[i];
                float s = 0f;
                foreach (string w in words)
                    if (e.Low.Contains(w)) s += 1f;
                // A match on the kind of event counts for more than one matching word.
                if (kinds.Contains(e.Kind)) s += 1.5f;
                if (today && e.When.ToString("yyyy-MM-dd") == t) s += 1f;
                if (s <= 0f) continue;
                // The recency bonus is added only after the zero check, so recency alone never
                // brings a memory in. It stays below 0.5, under a single word hit, so it only
                // breaks ties: entry 90 of 100 gets 0.45.
                s += (float)i / Math.Max(1, d.Entries.Count) * 0.5f;
                scored.Add(new KeyValuePair<float, Entry>(s, e));
            }
            scored.Sort((a, b) => b.Key.CompareTo(a.Key));

            StringBuilder sb = new StringBuilder();
            // The owner can tell her to remember something - and unless she has
            // forgotten it, it comes first of all, every time, close to the top
            // of the prompt so no flood of other memories can push it away.
            List<string> notes = Notes(z);
            if (notes.Count > 0)
            {
                sb.Append("Your owner asked you to REMEMBER these - always keep them in mind and follow them when you talk:\n");
                // Only the 20 most recent notes are shown, each cut to 200 characters.
                for (int i = Math.Max(0, notes.Count - 20); i < notes.Count; i++)
                    sb.Append("- ").Append(Cut(notes[i], 200)).Append('\n');
            }
            sb.Append("Long-term memory (true, with dates - you have " + d.Entries.Count +
                      " memories since " + (d.Entries.Count > 0 ? d.Entries[0].When.ToString("yyyy-MM-dd") : "today") + "):\n");

            HashSet<Entry> shown = new HashSet<Entry>();
            int showed = 0;
            foreach (KeyValuePair<float, Entry> kv in scored)
            {
                // At most eight of the best hits are shown.
                if (showed++ >= 8) break;
                shown.Add(kv.Value);
                sb.Append("- ").Append(kv.Value.When.ToString("MMM d HH:mm", IC)).Append(": ")
                  .Append(Cut(kv.Value.Text, 200)).Append('\n');
            }
            sb.Append("Latest memories:\n");
            int latest = 0;
            for (int i = d.Entries.Count - 1; i >= 0 && latest < 6; i--)
            {
                Entry e = d.Entries[i];
                // Memories already shown above, and anything said aloud, are skipped here. Spoken
                // lines get their own list below.
                if (shown.Contains(e) || e.Kind == "chat" || e.Kind == "remark") continue;
                sb.Append("- ").Append(e.When.ToString("MMM d HH:mm", IC)).Append(": ")
                  .Append(Cut(e.Text, 160)).Append('\n');
                latest++;
            }
            // Two day summaries are shown, or three when the question mentions yesterday.
            int dayCount = yesterday ? 3 : 2;
            if (d.Days.Count > 0)
            {
                sb.Append("Earlier days:\n");
                for (int i = Math.Max(0, d.Days.Count - dayCount); i < d.Days.Count; i++)
                    sb.Append("- ").Append(Cut(d.Days[i], 260)).Append('\n');
            }
            // What she already said out loud, so he does not get the same line
            // back as the answer to what she was just asked.
            List<string> spoken = new List<string>();
            for (int i = d.Entries.Count - 1; i >= 0 && spoken.Count < 6; i--)
            {
                Entry e = d.Entries[i];
                if (e.Kind != "chat" && e.Kind != "remark") continue;
                // Spoken lines are collected from newest to oldest.
                spoken.Add(e.Kind == "chat" ? Cut(e.Text, 220) : Cut(e.Text, 160));
            }
            if (spoken.Count > 0)
            {
                sb.Append("You said these lately - do NOT repeat them, say something new:\n");
                // They are printed in reverse, so they read oldest first.
                for (int i = spoken.Count - 1; i >= 0; i--) sb.Append("- ").Append(spoken[i]).Append('\n');
            }
            return sb.ToString();
        }

        private static string Cut(string s, int n) { return s.Length <= n ? s : s.Substring(0, n); }

        // ------- live panels -------

        /// <summary>One line about the long-term memory, for the companion's own page.</summary>
        internal static string Stats(ZDO z)
        {
            if (z == null) return "";
            Diary d = Open(z);
            return "Memory: " + d.Entries.Count + " memories, " + d.Days.Count +
                   " day summaries, " + d.Biomes.Count + " biomes seen.";
        }

        /// <summary>Opens the companion's own folder in the file manager.</summary>
        internal static void OpenFolder()
        {
            // A file URL needs forward slashes.
            try { Application.OpenURL("file:///" + Dir().Replace('\\', '/')); } catch { }
        }

        /// <summary>
        /// Every file of this companion is moved into a never-read "_released"
        /// folder when she is despawned, so nothing keeps running under an ID
        /// that no longer exists.
        /// </summary>
        internal static void Archive(ZDO z)
        {
            if (z == null) return;
            try
            {
                string path = Dir();
                string released = System.IO.Path.Combine(path, "_released");
                System.IO.Directory.CreateDirectory(released);
                string when = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The file id sits after an underscore in the name and ends at a '_' or '.', so both
                // diary files of this companion match, and not another's whose id only begins with hers.
                // The time suffix keeps repeated archives from clashing.
                foreach (string fn in System.IO.Directory.GetFiles(path, "*_" + SkaldSoul.FileId(z) + "*"))
                    if (Regex.IsMatch(System.IO.Path.GetFileName(fn), "_" + SkaldSoul.FileId(z) + "[._]"))
                        System.IO.File.Move(fn, System.IO.Path.Combine(released,
                            System.IO.Path.GetFileNameWithoutExtension(fn) + "_released_" + when +
                            System.IO.Path.GetExtension(fn)));
                // The cached diary is dropped, so a later Open reads whatever is left on disk.
                _diaries.Remove(SkaldSoul.FileId(z));
                CompanionsPlugin.Log.LogInfo("[Memory] companion despawned - her diary, brain history and snapshots moved to " + released);
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Memory] archive on despawn failed: " + e.Message); }
        }
    }
}
