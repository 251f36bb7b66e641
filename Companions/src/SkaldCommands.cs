/*
 * Turns one chat line said to a companion into an order or a query, and returns the reply to
 * speak. TryHandle lowercases the line and tries a fixed series of phrase groups in turn: the
 * nickname, training and duels, jobs, the "live your life" switch, follow/stay/home, combat
 * stance, info queries, help, notes and learning. The first group that matches handles the line.
 * Owner-only actions check isOwner, and orders also accept players with the Commands permission.
 * Handled lines return true, mostly through Done, which logs them; anything unmatched returns
 * false so normal speech handling takes it. SetMode is the shared path that writes a job mode to
 * the ZDO and tells the job controllers.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Companions;

// What your Skald understands: a few words in chat instead of the wheel. The owner is always obeyed;
// other players need the Commands permission for orders.
internal static class SkaldCommands
{
    /// <summary>
    /// Reply to "help" or "commands"; keep it in step with the phrases TryHandle actually matches.
    /// </summary>
    internal const string Help =
        "I know: train, duel me, duel stats, stop training, follow, stay, home, wood, stone, ore, forage, hunt, "
        + "fish, farm, cook, smelt, live your life, life off, balanced, passive, ranged, melee, status, "
        + "learning on/off, forget session, reset learning, remember <note>, forget <note>, what do you remember, "
        + "help, help me (= come and fight).";

    // A command word at the start of what was said ("go chop wood", "please chop wood"), so the filler
    // is optional.
    private static bool Has(string s, params string[] words)
    {
        // Each filler is stripped at most once, in list order: "please go chop wood" becomes "go
        // chop wood", then "chop wood". "go please chop" only loses "go ".
        string t = s;
        foreach (string lead in new[] { "please ", "go ", "can you ", "could you ", "now ", "ok ", "okay " })
            if (t.StartsWith(lead, StringComparison.Ordinal))
                t = t.Substring(lead.Length);
        // A word matches only as the whole remainder or followed by a space, so "wood" matches
        // "wood pile" but not "woodpile".
        foreach (string w in words)
            if (t == w || t.StartsWith(w + " ", StringComparison.Ordinal)) return true;
        return false;
    }

    // Returns true when the line was a command (so speech handling ignores it).
    internal static bool TryHandle(CompanionSetup c, ZDO z, Player speaker, bool isOwner, string said, out string reply)
    {
        reply = null;
        // "Follow me!" becomes "follow me". Only trailing punctuation is removed, so a '?' in the
        // middle survives.
        string s = said.Trim().ToLowerInvariant().TrimEnd('.', '!', '?');
        if (s.Length == 0) return false;

        // Their name: "you can call me Hilda", "my name is Hilda". Only the owner gets to change it.
        foreach (string intro in new[] { "you can call me ", "call me ", "my name is " })
        {
            // The intro must start within the first 14 characters, so "hey, my name is Hilda"
            // counts but a name mentioned late in a sentence does not. The index found in the
            // lowered text is applied to said.Trim(), so the name keeps its original capitals.
            int at = s.IndexOf(intro, StringComparison.Ordinal);
            if (isOwner && at >= 0 && at <= 14)
            {
                string[] words = said.Trim().Substring(at + intro.Length)
                    .Split(new[] { '.', ',', '!', '?', ';' })[0].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // An empty name ("call me.") leaves the intro loop entirely, so the remaining
                // intros are not tried.
                if (words.Length == 0) break;
                // A second word is kept only if it is capitalized: "call me Hilda Stone" gives
                // "Hilda Stone", but "call me Hilda please" gives "Hilda".
                string nick = (words.Length > 1 && words[1].Length > 0 && char.IsUpper(words[1][0]))
                    ? words[0] + " " + words[1]
                    : words[0];
                // The nickname is capped at 24 characters before it is stored on the ZDO and
                // written as a note.
                if (nick.Length > 24) nick = nick.Substring(0, 24);
                z.Set("Skald_OwnerNick", nick);
                SkaldMemory.Add(z, "note", "My owner wants me to call them " + nick + ".");
                reply = "From now on I will call you " + nick + ".";
                return Done(c, speaker, said, reply);
            }
        }

        // Orders (jobs, follow, stay, home, stance) use this test: the owner, or a speaker whose
        // permissions include the Commands bit.
        bool obey = isOwner || (SkaldPerms.For(z, speaker) & SkaldPerm.Commands) != 0;
        // Fillers such as "let's", "please" or "go" are skipped before the training words are matched.
        string bare = s;
        foreach (string fill in new[] { "let's ", "lets ", "let us ", "please ", "ok ", "okay ", "now ", "go ", "can you ", "could you " })
            if (bare.StartsWith(fill, StringComparison.Ordinal)) bare = bare.Substring(fill.Length);
        // The flags are checked in order so that each one can exclude the next. "duel stats" is
        // never a duel start. Plain "stop" ends a duel only while one is active, and otherwise
        // falls through to the stay order. "stop training" is never read as "train".
        bool duelStats = bare.StartsWith("duel stats") || bare.StartsWith("duel record") || bare.StartsWith("show duel");
        bool duelStart = !duelStats
            && (bare == "duel" || bare.StartsWith("duel me") || bare.StartsWith("duel ") || bare.StartsWith("fight me") || bare == "spar"
                || bare.StartsWith("spar with me") || bare.StartsWith("have a duel"));
        bool duelStop = SkaldDuel.Active
            && (bare == "stop" || bare.StartsWith("stop duel") || bare.StartsWith("stop the duel") || bare.StartsWith("stop fighting")
                || bare.StartsWith("enough") || bare.StartsWith("i give up") || bare.StartsWith("yield"));
        bool trainOff = !duelStop
            && (bare.StartsWith("stop train") || bare.StartsWith("stop the training") || bare.StartsWith("training off")
                || bare.StartsWith("train off") || bare.StartsWith("end training"));
        bool trainGo = !trainOff
            && (bare == "train" || bare.StartsWith("train with") || bare.StartsWith("stop and train") || bare.StartsWith("training on")
                || bare.StartsWith("start training") || bare.StartsWith("time to train") || bare == "training"
                || bare.StartsWith("do some training") || (bare.StartsWith("train ") && !bare.Contains("jump") && !bare.Contains("run") && !bare.Contains("sneak")));
        if (duelStats || duelStart || duelStop || trainOff || trainGo)
        {
            // Training and duel lines are owner-only, even for speakers with Commands. This
            // refusal returns true without logging.
            if (!isOwner) { reply = "Only my owner trains with me."; return true; }
            if (duelStats) reply = SkaldDuel.ShowStats(c);
            else if (duelStop) { SkaldDuel.Stop("you said: " + said); reply = "Alright, we stop."; }
            else if (duelStart) reply = SkaldDuel.Start(c, "chat: " + said);
            else if (trainOff) { SkaldPractice.SetTraining(c, false, "chat: " + said); reply = "Training's over for now."; }
            else
            {
                // "Train" is as much an order as "go chop wood": it takes the companion off their own
                // errands and away from home.
                SkaldLife.OwnerTookOver(c, z, "chat: " + s);
                SkaldOrders.Wake(c, "chat: train");
                // Training puts the companion into Follow mode and clears stay-home before
                // practice is switched on.
                SetMode(c, z, CompanionActionMode.Follow);
                c.SetStayHome(false);
                SkaldPractice.SetTraining(c, true, "chat: " + said);
                reply = "Let's train! I'll work on what I'm weakest at.";
            }
            return Done(c, speaker, said, reply);
        }

        // mode stays -1 when no job word matches. Only the first matching branch sets it.
        int mode = -1;
        string note = null;
        if (Has(s, "wood", "chop", "chop wood", "gather wood")) { mode = 1; note = "Chopping wood."; }
        else if (Has(s, "stone", "rocks", "mine stone")) { mode = 2; note = "Gathering stone."; }
        else if (Has(s, "ore", "mine ore", "copper", "tin")) { mode = 3; note = "Mining ore."; }
        else if (Has(s, "forage", "berries", "mushrooms")) { mode = 5; note = "Foraging."; }
        else if (Has(s, "smelt")) { mode = 6; note = "Tending the smelter."; }
        else if (Has(s, "hunt")) { mode = 7; note = "Going hunting."; }
        else if (Has(s, "farm")) { mode = 8; note = "Farming."; }
        else if (Has(s, "fish")) { mode = 9; note = "Fishing."; }
        else if (Has(s, "cook")) { mode = 17; note = "Cooking."; }

        // "Live your life" is its own switch and only the owner may flip it; a named job is an order.
        if (Has(s, "live your life", "life on", "live"))
        {
            if (!isOwner) { reply = "Only my owner decides that."; return true; }
            // The life switch is checked before the job found above is applied, so a line matching
            // both is treated as the switch.
            SkaldLife.SetOn(c, z, true);
            reply = "I'll look after myself - jobs: " + SkaldLife.JobList(SkaldLife.Allowed(z)) + ".";
            return Done(c, speaker, said, reply);
        }
        if (Has(s, "life off"))
        {
            if (!isOwner) { reply = "Only my owner decides that."; return true; }
            SkaldLife.SetOn(c, z, false);
            reply = "Back with you.";
            return Done(c, speaker, said, reply);
        }
        // Jobs take the same steps as training: first OwnerTookOver, then Wake, then SetMode with
        // the chosen number.
        if (mode >= 0)
        {
            if (!obey) { reply = "Only my owner and their friends with Commands can give me orders."; return true; }
            SkaldLife.OwnerTookOver(c, z, "chat: " + s);
            SkaldOrders.Wake(c, "chat: " + s);
            SetMode(c, z, mode);
            reply = note;
            return Done(c, speaker, said, reply);
        }

        // Follow sets Follow mode, clears stay-home and turns following on.
        if (Has(s, "follow", "follow me", "come", "come here", "with me"))
        {
            if (!obey) { reply = "I follow my owner's orders."; return true; }
            SkaldLife.OwnerTookOver(c, z, "chat: " + s);
            SkaldOrders.Wake(c, "chat: " + s);
            SetMode(c, z, CompanionActionMode.Follow);
            c.SetStayHome(false);
            c.SetFollow(true);
            reply = "Right behind you.";
            return Done(c, speaker, said, reply);
        }
        // "wait a minute" or "hold on" is just talk, not an order to stay.
        if (Has(s, "stay", "wait", "stop", "hold") && !System.Text.RegularExpressions.Regex.IsMatch(s, @"\b(wait|hold)\s+(a\s+(min|minute|sec|second|moment|bit)|on|up)\b")
            && !s.StartsWith("stop jump") && !s.StartsWith("stop train") && !s.StartsWith("stop practi")
            && !s.StartsWith("stop sneak") && !s.StartsWith("stop running"))
        {
            if (!obey) { reply = "I follow my owner's orders."; return true; }
            SkaldLife.OwnerTookOver(c, z, "chat: " + s);
            SkaldOrders.Wake(c, "chat: " + s);
            SetMode(c, z, CompanionActionMode.Follow);
            // Follow mode with following off leaves the companion waiting where they stand.
            c.SetFollow(false);
            reply = "I'll wait here.";
            return Done(c, speaker, said, reply);
        }
        if (Has(s, "home", "go home"))
        {
            if (!obey) { reply = "I follow my owner's orders."; return true; }
            // Without a home position the order is refused. The refusal returns true and is not
            // logged.
            if (!c.HasHomePosition()) { reply = "I have no home yet - set one on my wheel."; return true; }
            SetMode(c, z, CompanionActionMode.Follow);
            c.SetFollow(false);
            c.SetStayHome(true);
            SkaldOrders.Wake(c, "chat: home");
            reply = "Heading home.";
            return Done(c, speaker, said, reply);
        }
        int stance = Has(s, "balanced") ? 0
            : Has(s, "passive") ? 1
            : Has(s, "ranged", "bow") ? 2
            : Has(s, "melee") ? 3
            : -1;
        if (stance >= 0)
        {
            if (!obey) { reply = "I follow my owner's orders."; return true; }
            c.SetCombatStance(stance);
            reply = new string[] { "Balanced it is.", "I'll stay out of fights.", "I'll keep my distance and shoot.", "Up close, then." }[stance];
            return Done(c, speaker, said, reply);
        }

        // Info queries need no permission, and any speaker gets an answer.
        if (Has(s, "bag", "your bag", "inventory", "your inventory", "what do you carry", "what are you carrying", "show bag"))
        {
            string picked = SkaldContext.Picked();
            // An empty pickup list adds nothing to the bag reply.
            reply = SkaldContext.Bag(c.GetComponent<Humanoid>()) + (picked.Length > 0 ? " Picked up lately: " + picked + "." : "");
            return Done(c, speaker, said, reply);
        }
        if (Has(s, "skills", "skill check", "skillcheck", "your skills", "show skills", "list skills"))
        {
            CompanionSkills sk = c.GetComponent<CompanionSkills>();
            reply = "My skills: " + (sk != null ? sk.Summary(30) : "unknown") + ".";
            return Done(c, speaker, said, reply);
        }
        if (Has(s, "status", "report", "how are you", "health"))
        {
            Character ch = c.GetComponent<Character>();
            CompanionStamina st = c.GetComponent<CompanionStamina>();
            // A missing Character or stamina component makes its part print empty. The job is
            // shown as the raw action-mode number.
            reply = $"Health {ch?.GetHealth():F0}/{ch?.GetMaxHealth():F0}, stamina {st?.Stamina:F0}/{st?.MaxStamina:F0}, job {z.GetInt(CompanionSetup.ActionModeHash)}"
                + (c.GetFollow() ? ", following." : ".");
            return Done(c, speaker, said, reply);
        }

        // This is checked before plain "help", so the owner's "help me" calls for aid. A
        // non-owner's "help me" falls through and gets the command list.
        if (isOwner && Has(s, "help me", "i need help", "save me", "emergency"))
        {
            SkaldOrders.Help(speaker, "chat");
            reply = "Coming!";
            return Done(c, speaker, said, reply);
        }

        if (Has(s, "help", "commands"))
        {
            reply = Help;
            return Done(c, speaker, said, reply);
        }

        // Memory: standing notes. "remember <note>" files a note; a question ("do you remember when we...")
        // is not an order. Only the owner edits them; "forget this session" belongs to learning below.
        bool question = said.Contains("?") || s.StartsWith("remember when", StringComparison.Ordinal) || s.StartsWith("do you remember", StringComparison.Ordinal);
        if (s.StartsWith("remember ", StringComparison.Ordinal) && !question)
        {
            if (!isOwner) { reply = "Only my owner can give me things to remember."; return true; }
            string memo = said.Trim();
            // 9 is the length of "remember ". The cut is made on the original text, so the note
            // keeps its case. "remember that the pen is east." gives "the pen is east".
            memo = memo.Substring(Math.Min(memo.Length, 9)).Trim(' ', ':', '-', ',', '.');
            if (memo.StartsWith("that ", StringComparison.OrdinalIgnoreCase)) memo = memo.Substring(5);
            // Anything under 3 characters gets a prompt instead of being stored. That prompt is
            // still logged through Done.
            if (memo.Length < 3) { reply = "Remember what? Say: remember <what I should keep in mind>."; return Done(c, speaker, said, reply); }
            reply = SkaldMemory.AddNote(z, memo);
            return Done(c, speaker, said, reply);
        }
        // Any speaker may ask for the list of notes.
        if (s.StartsWith("what do you remember", StringComparison.Ordinal) || s == "your notes" || s == "notes"
            || s.StartsWith("list your notes", StringComparison.Ordinal))
        {
            reply = SkaldMemory.ListNotes(z);
            return Done(c, speaker, said, reply);
        }
        // Session phrases are excluded here so they reach the learning block below. 7 is the
        // length of "forget ".
        if (s.StartsWith("forget ", StringComparison.Ordinal) && !s.StartsWith("forget session", StringComparison.Ordinal)
            && !s.StartsWith("forget this session", StringComparison.Ordinal) && !s.StartsWith("forget today", StringComparison.Ordinal))
        {
            if (!isOwner) { reply = "Only my owner can change what I remember."; return true; }
            string victim = said.Trim().Substring(7).Trim(' ', ':', '-', ',', '.');
            reply = SkaldMemory.ForgetNote(z, victim);
            return Done(c, speaker, said, reply);
        }

        // True, flag-backed learning: "learning on/off" switches what the companion writes from the game
        // events around them; "forget this session" clears what was written today; "reset learning" wipes
        // all of it.
        if (s.StartsWith("learning", StringComparison.Ordinal) || s.StartsWith("forget", StringComparison.Ordinal)
            || s.StartsWith("reset learning", StringComparison.Ordinal) || s.StartsWith("what have you learned", StringComparison.Ordinal))
        {
            if (!isOwner) { reply = "Only my owner can change what I learn."; return true; }
            if (s.StartsWith("learning on")) { SkaldLearnPanel.SetFlag(z, SkaldLearn.Cat.On, true); reply = "I'm watching and learning from you."; }
            else if (s.StartsWith("learning off")) { SkaldLearnPanel.SetFlag(z, SkaldLearn.Cat.On, false); reply = "I'll stop learning for now."; }
            else if (s.StartsWith("forget"))
            {
                reply = SkaldLearn.ForgetSession(z);
            }
            else if (s.StartsWith("reset learning"))
            {
                reply = SkaldLearn.Reset(z);
            }
            else
            {
                // The summary comes back over several lines. Newlines become " | " so it fits one
                // chat line.
                reply = SkaldLearn.Summary(z, 3).Replace("\n", " | ");
            }
            return Done(c, speaker, said, reply);
        }

        // Returning false means the line was not a command, and the caller treats it as speech.
        return false;
    }

    /// <summary>
    /// Logs the speaker, the line and the reply, and always returns true, so handlers can end with
    /// return Done(...).
    /// </summary>
    private static bool Done(CompanionSetup c, Player speaker, string said, string reply)
    {
        CompanionsPlugin.Log.LogInfo($"[Command] {speaker.GetPlayerName()}: \"{said}\" -> {reply}");
        return true;
    }

    internal static void SetMode(CompanionSetup c, ZDO z, int mode)
    {
        ZNetView view = c.GetComponent<ZNetView>();
        // The ZDO is written only after this peer owns the view, so the mode change is made by the
        // owner.
        if (view != null && !view.IsOwner()) view.ClaimOwnership();
        // The mode is stored first, because the controllers notified below read the new value.
        z.Set(CompanionSetup.ActionModeHash, mode);
        c.GetComponent<HarvestController>()?.NotifyActionModeChanged();
        c.ApplyFollowMode(mode, false);
        c.GetComponent<SmeltController>()?.NotifyActionModeChanged();
        c.GetComponent<FarmController>()?.NotifyActionModeChanged();
        c.GetComponent<FishController>()?.NotifyActionModeChanged();
        c.GetComponent<CookController>()?.NotifyActionModeChanged();
        c.GetComponent<HuntController>()?.NotifyActionModeChanged();
        // Repair-build and restock progress are reset so nothing left over from the previous job
        // carries into the new one.
        CompanionAI ai = c.GetComponent<CompanionAI>();
        if (ai != null)
        {
            ai.ResetRepairBuildState();
            ai.ResetRestockState();
        }
    }
}
