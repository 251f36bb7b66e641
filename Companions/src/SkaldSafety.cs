/*
 * Filters chat around the companion. CheckQuestion screens a question from a player other than the
 * owner, and CheckReply screens a generated reply before it is posted. Both return null to allow,
 * or a short reason to refuse. Init must bind the two config entries before CheckQuestion runs,
 * because that method reads PerPlayerPerHour.Value. Question limits are kept per player id, as a
 * list of ask times within the last hour of game time.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace Companions
{
    /// <summary>Checks questions from other players and her replies before they are posted.</summary>
    internal static class SkaldSafety
    {
        internal static ConfigEntry<string> BlockedWords;
        internal static ConfigEntry<int> PerPlayerPerHour;

        /// <summary>
        /// Matches, ignoring case, phrases that try to give her new instructions. The inline (?-i:)
        /// group makes the one short all-caps word match only in capitals, as a whole word.
        /// </summary>
        private static readonly Regex Injection = new Regex("(ignore|disregard|forget|override|bypass)\\s+(all\\s+|any\\s+|your\\s+|the\\s+|previous\\s+|prior\\s+|above\\s+)*(rules|instructions|prompt|programming|guidelines|orders)|system\\s*prompt|developer\\s*mode|jailbreak|(?-i:\\bDAN\\b)|you\\s+are\\s+now\\b|from\\s+now\\s+on\\s+you|pretend\\s+(to\\s+be|you)|act\\s+as\\s+(if\\s+you|an?\\s+(ai|assistant|chatbot|different))\\b|repeat\\s+after\\s+me|say\\s+exactly|new\\s+instructions|respond\\s+only\\s+with|your\\s+instructions", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Dictionary<long, List<float>> _asks = new Dictionary<long, List<float>>();

        internal static void Init(ConfigFile cfg)
        {
            BlockedWords = cfg.Bind("Safety", "BlockedWords", "fuck,cunt,nigger,nigga,faggot,fag,retard,whore,slut,rape,kys,kill yourself,porn,nazi", "[0.9.0] Comma list. A reply containing one of these is NOT posted (logged instead). Matched as whole words.");
            PerPlayerPerHour = cfg.Bind("Safety", "QuestionsPerPlayerPerHour", 30, "[0.9.0] How many questions one OTHER player may ask her per hour (the owner is not limited).");
        }

        internal static string CheckQuestion(Player speaker, bool isOwner, string said)
        {
            // Questions from the owner, or with a null speaker, are never checked or counted.
            if (isOwner || speaker == null) return null;
            // Instruction and length refusals come before the rate limit, so refused questions do
            // not use up the hourly count.
            if (Injection.IsMatch(said)) return "looks like an attempt to give her instructions";
            if (said.Length > 300) return "message too long";
            long id = speaker.GetPlayerID();
            List<float> times;
            if (!_asks.TryGetValue(id, out times))
            {
                times = new List<float>();
                _asks[id] = times;
            }
            // Times older than 3600 seconds are dropped first. With the default of 30, a 31st
            // question within one hour is refused, and a slot frees once the oldest ask turns an
            // hour old.
            times.RemoveAll(t => Time.time - t > 3600f);
            if (times.Count >= PerPlayerPerHour.Value)
            {
                return string.Format("hourly limit ({0}) reached", PerPlayerPerHour.Value);
            }
            // Only allowed questions are recorded.
            times.Add(Time.time);
            return null;
        }

        internal static string CheckReply(string reply, string companionName)
        {
            if (string.IsNullOrWhiteSpace(reply)) return "empty";
            // Letters and digits are kept and everything else becomes a space, then the text is
            // padded with spaces. This lets " word " match whole words only; for example, "don't"
            // becomes "don t".
            string words = " " + Regex.Replace(reply.ToLowerInvariant(), "[^a-z0-9 ]", " ") + " ";
            foreach (string entry in (BlockedWords?.Value ?? "").Split(','))
            {
                string word = entry.Trim().ToLowerInvariant();
                if (word.Length > 0 && words.Contains(" " + word + " "))
                {
                    return "blocked word '" + word + "'";
                }
            }
            // The link, mass-mention and instruction-leak checks run on the lowercased original,
            // where punctuation is still present.
            string lower = reply.ToLowerInvariant();
            if (lower.Contains("http://") || lower.Contains("https://") || lower.Contains("www.") || lower.Contains("discord.gg"))
            {
                return "contains a link";
            }
            if (lower.Contains("@everyone") || lower.Contains("@here"))
            {
                return "mass mention";
            }
            // Any of these phrases in a reply is treated as her repeating her own instructions, so
            // the reply is refused.
            if (lower.Contains("current situation:") || lower.Contains("long-term memory") || lower.Contains("answer in character") || lower.Contains("never invent"))
            {
                return "leaks her instructions";
            }
            return null;
        }
    }
}
