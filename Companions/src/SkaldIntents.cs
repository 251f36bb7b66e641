using System;
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    // === Actions from a chat line ==============================================================
    // Asking him to train jumping / running / sneaking / attacking gives THIS companion the real
    // field actions - practice, sneaking next to you, going to bed, engaging what you are LOOKING AT -
    // and leaves a note for the chat prompt saying what was started or why it could not be.
    internal static class SkaldIntents
    {
        /// <summary>
        /// One note is shared by all companions. Check clears it at the start of every call.
        /// </summary>
        static string _note;
        /// <summary>
        /// A Time.time deadline, where -1 means not sneaking.
        /// </summary>
        internal static float SneakUntil = -1f;

        /// <summary>The line the speak path hands to the model next (consumed once).</summary>
        internal static string TakeNote() { string n = _note; _note = null; return n; }

        /// <summary>
        /// A plain, case-sensitive substring test. The caller lowercases first.
        /// </summary>
        static bool Any(string s, params string[] w) { foreach (var x in w) if (s.Contains(x)) return true; return false; }

        /// <summary>Match what you typed to something he can do, do it, and say what it was. Only when
        /// the normal questions/orders modes are already going (canCommand) - attacking when YOU ask.</summary>
        internal static void Check(CompanionSetup c, ZDO z, Player speaker, bool canCommand, string said)
        {
            _note = null;
            try
            {
                // Padding with spaces lets " train " and " practi" match at the start or end of
                // the line.
                string s = " " + said.ToLowerInvariant() + " ";
                string name = SkaldSight.Name(c);
                var done = new List<string>();

                // "how good are you on the dual knives" must be answered with REAL numbers, or he
                // invents one
                if (Any(s, "skill", "level is your", "how good are you", "how good is your"))
                {
                    var skills = c.GetComponent<CompanionSkills>();
                    done.Add("(your REAL skill levels - use these numbers, never guess: " + (skills != null ? skills.Summary(30) : "unknown") + ")");
                }

                // Without canCommand only the skill line survives.
                if (!canCommand) { if (done.Count > 0) _note = string.Join(" ", done.ToArray()); return; }

                // --- simple field actions ---
                if (Any(s, "stop jumping", "stop training", "stop practi", "stop running around", "stop sneaking"))
                { SkaldPractice.Stop("you said: " + said); if (s.Contains("stop sneaking")) SneakUntil = -1f;
                  done.Add("ACTION STARTED: you stopped practising."); }
                else if (Any(s, " practi", " train ") && Any(s, "jump", "run", "sneak"))
                { string kind = s.Contains("jump") ? "Jump" : (s.Contains("sneak") ? "Sneak" : "Run");
                  SkaldPractice.Force(c, kind, 45f);
                  // Success is judged by whether the practice now running is the one asked for.
                  done.Add(SkaldPractice.Current.ToString() == kind ? "ACTION STARTED: you are practising " + kind + " for 45 s." : "COULD NOT start practice (not calm / you are busy)."); }
                // "stop sneaking" and "practise sneaking" must not also start the 60 s sneak.
                if (!s.Contains("stop sneaking") && !(Any(s, " practi", " train ") && s.Contains("sneak")))
                    if (Any(s, "sneak", "move quietly", "be quiet", "crouch", "stealth"))
                    { SneakUntil = Time.time + 60f;
                      done.Add("ACTION STARTED: you are sneaking beside " + speaker.GetPlayerName() + " for the next minute."); }

                // --- "go to bed" / "go to sleep" ---
                if (Any(s, "go to bed", "go to sleep", "get some sleep", "time for bed", "time to sleep"))
                {
                    string g = SkaldOrders.GoToBed(c);
                    // Treated as a success only when the reply starts with "Going".
                    done.Add((g.StartsWith("Going", StringComparison.Ordinal) ? "ACTION STARTED: " : "COULD NOT go to bed: ") + g);
                }

                // --- attack what YOU are looking at (only with the enemy inside ~40 m) ---
                // The leading space keeps "forget it" or "skill that" from matching.
                if (Any(s, " attack that", " attack it", " kill it", " kill that", " get it", " get that", " shoot it", " shoot that", " attack him", " attack the"))
                {
                    var t = Target(speaker, c.GetComponent<Character>());
                    var ai = c.GetComponent<CompanionCombatAI>();
                    if (t != null && ai != null)
                    {
                        SkaldOrders.Wake(c, "chat: attack");
                        SkaldOrders.NoteOwnerHit(t);
                        ai.Engage(t);   // straight to the CompanionCombatAI path - not a chat re-dispatch
                        // The distance is measured from the speaker, not from the companion.
                        done.Add("ACTION STARTED: you are attacking the " + t.m_name.Replace("$enemy_", "") + " " + Vector3.Distance(speaker.transform.position, t.transform.position).ToString("F0") + " m away.");
                    }
                    else done.Add("COULD NOT attack: you do not see an enemy where " + speaker.GetPlayerName() + " is looking.");
                }

                // With no match the note stays null, so nothing is handed on.
                if (done.Count > 0)
                {
                    _note = string.Join(" ", done.ToArray());
                    CompanionsPlugin.Log.LogInfo("[Intent] " + name + ": \"" + said + "\" -> " + _note);
                }
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Intent] " + e.Message); }
        }

        /// <summary>What you are looking at if it is close, otherwise the hostile nearest your sight line.</summary>
        static Character Target(Player p, Character me)
        {
            // The hovered creature wins at any distance. Otherwise the nearest enemy within 40 m
            // horizontally and about 45° of the facing direction is picked.
            try
            {
                var h = p.GetHoverCreature();
                // With no own Character, any living non-player under the cursor is accepted.
                if (h != null && !h.IsPlayer() && !h.IsDead() && (me == null || BaseAI.IsEnemy(me, h))) return h;
            }
            catch { }
            Character best = null; float bd = 40f;
            // Flattened, so looking up or down does not change the aim.
            var fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsPlayer() || ch.IsDead() || ch.IsTamed()) continue;
                if (me != null && !BaseAI.IsEnemy(me, ch)) continue;
                var off = ch.transform.position - p.transform.position; off.y = 0f;
                float d = off.magnitude;
                if (d > bd || d < 0.5f) continue;                         // too far, or right on top of you
                if (Vector3.Dot(off.normalized, fwd) < 0.7f) continue;    // only where you are pointing
                bd = d; best = ch;
            }
            return best;
        }
    }
}
