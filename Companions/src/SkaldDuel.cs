/*
 * Runs a training duel between the local player and one companion they own, stepping through Off,
 * Countdown and Fight. Start checks the conditions, records starting health, item durability and
 * skill levels, and begins a countdown. Tick is called repeatedly: it turns the countdown into the
 * fight, keeps the companion engaged on the player, and stops the duel on distance, enemies, death
 * or timeout. The Harmony patches pass every damage hit and successful block into OnHit and
 * OnBlock, and make the pair hostile to each other only while fighting. End puts health,
 * durability and some status effects back, saves the result on the companion's stored stats and
 * fills the on-screen card. All state is static, and Start refuses while a duel is active, so
 * there is only ever one duel.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Companions {
  // =====================================================================
  //  training duel: a light, self-contained match between the owner and
  //  their own companion. Blows are checked as they land
  //  (SkaldDuelDamagePatch) and the fight ends the moment one of us would
  //  have died, or when time runs out - the killing blow never lands, and
  //  health and durability are put back afterwards.
  //  Skill gains are still real: both fight, so both train.
  // =====================================================================
  internal static class SkaldDuel {
    /// <summary>
    /// Off means no duel. In Countdown, blows between the pair are dropped. In Fight, they are
    /// counted, and a blow that would kill ends the duel.
    /// </summary>
    internal enum Phase { Off, Countdown, Fight }
    internal static Phase State = Phase.Off;

    private const float Countdown = 3f;
    /// <summary>
    /// Read only when the countdown ends, where Tick sets _fightEnd to start plus this, so changing
    /// it mid-fight does not move the current deadline.
    /// </summary>
    internal static float MaxSecs  = 240f; // 4 min default
    /// <summary>
    /// End sets this cooldown for every outcome, including duels that were stopped.
    /// </summary>
    internal static float CooldownSecs = 120f; // 2 min default
    /// <summary>
    /// How long the result card and the stats card stay up.
    /// </summary>
    internal static float CardSecs = 120f; // on-screen card 2 min default

    /// <summary>
    /// These three are set together in Start and cleared together at the end of End, and Tick ends
    /// the duel if any of them goes missing.
    /// </summary>
    internal static CompanionSetup C;
    internal static Character Her;
    internal static Player Me;

    /// <summary>
    /// All are Time.time seconds. _graceUntil outlives the duel so OnHit can drop late blows,
    /// _cooldownUntil feeds CooldownLeft, and _nextEngage limits Tick's re-engage step to once per
    /// second.
    /// </summary>
    private static float _countEnd, _fightStart, _fightEnd, _cooldownUntil, _graceUntil, _nextEngage;
    private static float _meStart, _herStart;
    /// <summary>
    /// Starting durability of every tracked item from both inventories, keyed by the item object.
    /// End writes back any value that moved by more than 0.01.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, float> _dur = new Dictionary<ItemDrop.ItemData, float>();
    /// <summary>
    /// _dmgMe and _bigMe count damage dealt to the companion, and _dmgHer and _bigHer count damage
    /// dealt to the player. The big values hold the largest single hit.
    /// </summary>
    private static float _dmgMe, _dmgHer, _bigMe, _bigHer;
    private static int _blkMe, _blkHer;
    private static readonly HashSet<string> _weaponsMe = new HashSet<string>(), _weaponsHer = new HashSet<string>();
    /// <summary>
    /// Skill values at the start, keyed by skill type number, which SkillGains compares against.
    /// </summary>
    private static readonly Dictionary<int, float> _mySkills = new Dictionary<int, float>(), _herSkills = new Dictionary<int, float>();
    /// <summary>
    /// Holds the practice state read during Start. End turns practice back on when this is set.
    /// </summary>
    private static bool _wasTraining;

    /// <summary>
    /// The card is visible while CardUntil is in the future. Setting CardUntil to 0 hides it at
    /// once.
    /// </summary>
    internal static string CardTitle = "", CardBody = "";
    internal static float CardUntil;
    internal static string Big = "";
    internal static float BigUntil;

    internal static bool Active => State != Phase.Off;
    internal static bool Fighting => State == Phase.Fight;
    /// <summary>
    /// Key for the win, loss and draw counts and the history text kept on the companion's ZDO.
    /// </summary>
    internal static readonly int StatsHash = "Skald_Duels".GetStableHashCode();

    /// <summary>
    /// The check works in either order, and it is false whenever no duel is active, so the patches
    /// can call it on every hit.
    /// </summary>
    internal static bool IsPair(Character a, Character b) {
      if (!Active || a == null || b == null) return false;
      return (a == Me && b == Her) || (a == Her && b == Me);
    }
    internal static bool InDuel(Character a) { return Active && a != null && (a == Her || a == Me); }
    internal static bool IsDueling(CompanionSetup c) { return Active && c != null && c == C; }

    /// <summary>
    /// Never negative. For example, a cooldown ending at 100 with time at 37.4 leaves 62.6, which
    /// Start and ShowStats show as 63 through CeilToInt.
    /// </summary>
    internal static float CooldownLeft { get { return Mathf.Max(0f, _cooldownUntil - Time.time); } }

    private static string HerName() { return C != null ? SkaldSight.Name(C) : "your companion"; }

    // centre message, and optionally the big on-screen text
    private static void Tell(string s, bool big = false) {
      // Any exception from the HUD is swallowed so a message can never break the duel flow.
      try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, s); } catch (Exception) { }
      if (big) { Big = s; BigUntil = Time.time + 2.5f; }
    }

    private static void Log(string s) { CompanionsPlugin.Log.LogInfo("[Duel] " + s); }
    private static void Anomaly(string s) { CompanionsPlugin.Log.LogError("Anomaly Detected - [Duel] " + s); }

    // --- safety: anything real nearby stops the duel before it starts ----
    private static bool EnemyWithin(Vector3 at, float r, out string what) {
      what = null;
      foreach (Character o in Character.GetAllCharacters()) {
        if (o == null || o.IsDead() || o.IsPlayer() || o.IsTamed()) continue;
        if (o == Her || o.GetComponent<CompanionSetup>() != null) continue;
        if (o.GetBaseAI() is AnimalAI) continue; // deer etc never count
        float d = Vector3.Distance(at, o.transform.position);
        if (o.IsBoss() && d < 80f) { what = "a boss is near"; return true; }
        if (d < r && Player.m_localPlayer != null && BaseAI.IsEnemy(Player.m_localPlayer, o)) {
          // For example, "$enemy_troll" at 12.4 m gives "an enemy is near (troll, 12 m)".
          what = "an enemy is near (" + o.m_name.Replace("$enemy_", "") + ", " + d.ToString("F0") + " m)";
          return true;
        }
      }
      return false;
    }

    // --- starting: Train strip, /skald duel, the chat "duel me" text ------
    internal static string Start(CompanionSetup c, string how) {
      try {
        Player me = Player.m_localPlayer;
        if (me == null || c == null) return "No companion here.";
        ZDO zc = c.GetComponent<ZNetView>()?.GetZDO();
        if (zc == null || zc.GetString(CompanionSetup.OwnerHash, "") != me.GetPlayerID().ToString())
          return "Only the owner can duel their own companion.";
        Character her = c.GetComponent<Character>();
        if (her == null || her.IsDead() || me.IsDead()) return "Not now.";
        if (Active) return "A duel is already on.";
        if (CooldownLeft > 0f) return "Duel cooldown - " + Mathf.CeilToInt(CooldownLeft) + " s left.";
        float d = Vector3.Distance(me.transform.position, her.transform.position);
        // 15 m is the limit only at the start. Once the duel is on, Tick allows up to 30 m.
        if (d > 15f) return SkaldSight.Name(c) + " is " + d.ToString("F0") + " m away - come within 15 m to duel.";
        if (me.InInterior() || her.InInterior()) return "No duels inside dungeons.";
        if (me.IsAttached() || me.IsSwimming() || her.IsSwimming()) return "Not while riding or swimming.";
        if (me.GetHealthPercentage() < 0.5f || her.GetHealthPercentage() < 0.5f) return "Both of you need at least half health to duel.";
        string what;
        if (EnemyWithin(me.transform.position, 30f, out what)) return "No duel - " + what + ".";

        // the owner's machine drives it
        ZNetView nv = c.GetComponent<ZNetView>();
        if (nv != null && !nv.IsOwner()) nv.ClaimOwnership();
        SkaldOrders.Wake(c, "duel");
        SkaldPractice.Stop("duel");
        _wasTraining = SkaldPractice.Training(c);
        SkaldCommands.SetMode(c, zc, CompanionActionMode.Follow);
        c.SetStayHome(false);
        c.SetFollow(true);
        C = c; Her = her; Me = me;
        // These are the values End restores, clamped to the current max health.
        _meStart = me.GetHealth(); _herStart = her.GetHealth();
        // Cleared first so items from an earlier duel are not written back.
        _dur.Clear();
        Snap(me.GetInventory());
        Snap(c.GetComponent<Humanoid>()?.GetInventory());
        _dmgMe = _dmgHer = _bigMe = _bigHer = 0; _blkMe = _blkHer = 0;
        _weaponsMe.Clear(); _weaponsHer.Clear();
        SnapSkills(me, c);
        // The countdown runs Countdown seconds from now, and Tick watches _countEnd.
        State = Phase.Countdown; _countEnd = Time.time + Countdown;
        // Hides any card left over from before.
        CardUntil = 0f;
        Log(string.Format("start ({0}): you {1:F0} hp vs {2} {3:F0} hp, {4:F0} m apart, max {5:F0} s, cooldown {6:F0} s after",
          how, _meStart, HerName(), _herStart, d, MaxSecs, CooldownSecs));
        SkaldHints.Used("duel");
        return "Duel! " + HerName() + " vs you - 3...";
      } catch (Exception e) {
        Anomaly("start failed: " + e);
        State = Phase.Off;
        return "The duel could not start (see the log).";
      }
    }

    /// <summary>
    /// Only items that use durability are tracked, and items picked up after Start are not in the
    /// table.
    /// </summary>
    private static void Snap(Inventory inv) {
      if (inv == null) return;
      foreach (ItemDrop.ItemData it in inv.GetAllItems())
        if (it != null && it.m_shared != null && it.m_shared.m_useDurability) _dur[it] = it.m_durability;
    }

    // whole level + progress toward the next (same math as
    // Skills.GetExactValue); tiny changes are left out of the gains line
    private static float PlayerSkill(Skills.Skill s) {
      // Example: level 10 with accumulator 8.7 needs floor(11)^1.5*0.5+0.5, about 18.74, so the
      // result is 10 + 8.7/18.74, about 10.46.
      float nextReq = Mathf.Pow(Mathf.Floor(s.m_level + 1f), 1.5f) * 0.5f + 0.5f;
      return s.m_level + (nextReq > 0f ? s.m_accumulator / nextReq : 0f);
    }

    /// <summary>
    /// Player skills come from the game's skill list, and the companion's from a fixed list of type
    /// numbers. An exception on the player side leaves whatever was read before it.
    /// </summary>
    private static void SnapSkills(Player p, CompanionSetup c) {
      _mySkills.Clear(); _herSkills.Clear();
      try {
        foreach (Skills.Skill skill in p.GetSkills().GetSkillList())
          if (skill != null && skill.m_info != null)
            _mySkills[(int)skill.m_info.m_skill] = PlayerSkill(skill);
      } catch (Exception) { }
      CompanionSkills cs = c.GetComponent<CompanionSkills>();
      if (cs != null)
        foreach (int t in new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 11, 14, 100, 101, 102 })
          _herSkills[t] = cs.Progress((Skills.SkillType)t);
    }

    /// <summary>
    /// Lists each skill that rose by more than 0.005 since SnapSkills, formatted with the invariant
    /// culture. A player skill missing at the start counts from 0, because TryGetValue leaves was
    /// at 0. Each side shows "-" when nothing moved.
    /// </summary>
    private static string SkillGains() {
      StringBuilder a = new StringBuilder(), b = new StringBuilder();
      try {
        foreach (Skills.Skill skill in Me.GetSkills().GetSkillList()) {
          if (skill == null || skill.m_info == null) continue;
          float now = PlayerSkill(skill); float was;
          _mySkills.TryGetValue((int)skill.m_info.m_skill, out was);
          if (now - was > 0.005f) a.Append(a.Length > 0 ? ", " : "").Append(skill.m_info.m_skill)
              .Append(" +").Append((now - was).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }
      } catch (Exception) { }
      CompanionSkills cs = C != null ? C.GetComponent<CompanionSkills>() : null;
      if (cs != null)
        foreach (KeyValuePair<int, float> kv in _herSkills) {
          float now = cs.Progress((Skills.SkillType)kv.Key);
          if (now - kv.Value > 0.005f) b.Append(b.Length > 0 ? ", " : "").Append((Skills.SkillType)kv.Key)
              .Append(" +").Append((now - kv.Value).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }
      return "you " + (a.Length > 0 ? a.ToString() : "-") + " / " + HerName() + " " + (b.Length > 0 ? b.ToString() : "-");
    }

    /// <summary>
    /// Does nothing when no duel is on. Otherwise it ends with winner -1.
    /// </summary>
    internal static void Stop(string why) {
      if (Active) End(-1, why);
    }

    private static void End(int winner, string why) {
      // winner: 0 draw / timeout, 1 you won, 2 she won, -1 stopped (tag/leave/anomaly)
      Phase was = State;
      // State is cleared first, so any hit or Tick during the rest of End sees no duel and falls
      // into the grace window instead.
      State = Phase.Off;
      _graceUntil = Time.time + 3f; // a post-fight clap or lunge was a fight, not a crime
      _cooldownUntil = Time.time + CooldownSecs;
      // Time counts only for the fight phase, so a stop during the countdown reports 0:00.
      float secs = was == Phase.Fight ? Time.time - _fightStart : 0f;
      try {
        CompanionCombatAI cai = C != null ? C.GetComponent<CompanionCombatAI>() : null;
        if (cai != null) cai.Disengage();
      } catch (Exception e) { Anomaly("could not end her fight: " + e.Message); }
      try {
        // Health is restored only for the living, and never above the current max.
        if (Me != null && !Me.IsDead()) { Me.SetHealth(Mathf.Min(_meStart, Me.GetMaxHealth())); Cleanse(Me); }
        if (Her != null && !Her.IsDead()) { Her.SetHealth(Mathf.Min(_herStart, Her.GetMaxHealth())); Cleanse(Her); }
        int put = 0;
        foreach (KeyValuePair<ItemDrop.ItemData, float> kv in _dur) {
          // Only items that actually changed are written back and counted.
          if (kv.Key != null && Math.Abs(kv.Key.m_durability - kv.Value) > 0.01f) { kv.Key.m_durability = kv.Value; put++; }
        }
        _dur.Clear();
        if (put > 0) Log("durability put back on " + put + " item(s)");
      } catch (Exception e) { Anomaly("could not restore health / durability: " + e.Message); }
      string n = HerName();
      string title = winner == 2 ? n + " would have killed you"
        : winner == 1 ? "You win - " + n + " would have died"
        : winner == 0 ? "Draw - time is up" : "Duel stopped (" + why + ")";
      string gains = SkillGains();
      // The time is minutes and zero-padded seconds, so 125.6 s reads "2:05".
      string line = string.Format("{0:0}:{1:00} | your damage {2:F0} (biggest {3:F0}), {4}'s {5:F0} (biggest {6:F0}) | blocks you {7}, {8} {9} | weapons you {10}, {11} {12} | skills {13}",
        Mathf.Floor(secs / 60f), Mathf.Floor(secs % 60f), _dmgMe, _bigMe, n, _dmgHer, _bigHer, _blkMe, n, _blkHer, Join(_weaponsMe), n, Join(_weaponsHer), gains);
      Log((winner == 2 ? n.ToUpperInvariant() + " WINS" : winner == 1 ? "YOU WIN" : winner == 0 ? "DRAW" : "STOPPED") + " (" + why + ") " + line);
      Save(winner, secs, line);
      CardTitle = title;
      // Record runs after Save, so the totals already include this duel.
      CardBody = line.Replace(" | ", "\n") + "\n\n" + Record() + "\nNext duel in " + Mathf.CeilToInt(CooldownSecs) + " s.";
      // A stop during the countdown shows no card, only the centre message.
      CardUntil = (winner == -1 && was == Phase.Countdown) ? 0f : Time.time + CardSecs;
      Tell(title, true);
      try { // a memory for her, and a spoken line
        ZDO zc = C != null ? C.GetComponent<ZNetView>()?.GetZDO() : null;
        // A memory is added only for a real outcome, not for a stop.
        if (zc != null && winner >= 0) SkaldMemory.Add(zc, "saw",
          winner == 2 ? "I beat my owner in a training duel."
          : winner == 1 ? "My owner beat me in a training duel."
          : "My owner and I fought a training duel to a draw.");
        CompanionTalk ct = C != null ? C.GetComponent<CompanionTalk>() : null;
        if (ct != null) ct.Say(winner == 2 ? "Got you! Again?" : winner == 1 ? "Well fought. You got me." : winner == 0 ? "Neither of us gave an inch." : "Another time then.", true);
      } catch (Exception) { }
      if (_wasTraining && C != null) SkaldPractice.SetTraining(C, true, "after the duel");
      // Cleared last because HerName, SkillGains, Save and Record all read C.
      C = null; Her = null; Me = null;
    }

    /// <summary>
    /// Names come out in HashSet enumeration order, and an empty set gives "-".
    /// </summary>
    private static string Join(HashSet<string> s) { return s.Count > 0 ? string.Join(", ", new List<string>(s).ToArray()) : "-"; }

    private static void Cleanse(Character ch) {
      SEMan se = ch.GetSEMan();
      if (se == null) return;
      // Each effect is removed by its name hash, and a failure on one does not stop the rest.
      foreach (string name in new string[] { "Burning", "Poison", "Frost", "Lightning", "Spirit" })
        try { se.RemoveStatusEffect(name.GetStableHashCode(), true); } catch (Exception) { }
    }

    /// <summary>
    /// Stored as "w,l,d~entry~entry", newest first and capped at 10 entries. "~" and "|" in the
    /// line are replaced so they cannot break the separators. A stop adds a history entry but no
    /// count.
    /// </summary>
    private static void Save(int winner, float secs, string line) {
      try {
        ZDO zc = C != null ? C.GetComponent<ZNetView>()?.GetZDO() : null;
        if (zc == null) return;
        int w, l, d; List<string> hist;
        ParseStats(SkaldNetStore.Get(zc, StatsHash), out w, out l, out d, out hist);
        if (winner == 1) w++; else if (winner == 2) l++; else if (winner == 0) d++;
        string entry = System.DateTime.Now.ToString("MMM d HH:mm", System.Globalization.CultureInfo.InvariantCulture)
          + " - " + (winner == 2 ? "she won" : winner == 1 ? "you won" : winner == 0 ? "draw" : "stopped")
          + " - " + line.Replace("~", "-").Replace("|", "/");
        hist.Insert(0, entry);
        while (hist.Count > 10) hist.RemoveAt(hist.Count - 1);
        SkaldNetStore.Set(zc, StatsHash, w + "," + l + "," + d + "~" + string.Join("~", hist.ToArray()));
      } catch (Exception e) { Anomaly("stats not saved: " + e.Message); }
    }

    /// <summary>
    /// A head with fewer than three fields leaves all counts at 0, and empty segments are skipped.
    /// For example, "3,1,2~a~~b" gives 3, 1, 2 and the history a, b.
    /// </summary>
    private static void ParseStats(string s, out int w, out int l, out int d, out List<string> hist) {
      w = l = d = 0; hist = new List<string>();
      if (string.IsNullOrEmpty(s)) return;
      string[] parts = s.Split('~');
      string[] head = parts[0].Split(',');
      if (head.Length >= 3) { int.TryParse(head[0], out w); int.TryParse(head[1], out l); int.TryParse(head[2], out d); }
      for (int i = 1; i < parts.Length; i++) if (parts[i].Length > 0) hist.Add(parts[i]);
    }

    private static string Record() {
      ZDO zc = C != null ? C.GetComponent<ZNetView>()?.GetZDO() : null;
      if (zc == null) return "";
      int w, l, d; List<string> hist;
      ParseStats(SkaldNetStore.Get(zc, StatsHash), out w, out l, out d, out hist);
      // l is the player's loss count, so it appears as the companion's wins.
      return "Record: you " + w + " wins, " + HerName() + " " + l + " wins, " + d + " draws.";
    }

    // Train -> Duel stats: a toggle card (opens / closes)
    internal static string ShowStats(CompanionSetup c) {
      ZDO zc = c != null ? c.GetComponent<ZNetView>()?.GetZDO() : null;
      if (zc == null) return "No companion.";
      // This only closes a stats card that is still showing. A visible result card is replaced by
      // the stats card.
      if (CardUntil > Time.time && CardTitle.StartsWith("Duel stats")) { CardUntil = 0f; return "Duel stats closed."; }
      int w, l, d; List<string> hist;
      ParseStats(SkaldNetStore.Get(zc, StatsHash), out w, out l, out d, out hist);
      string n = SkaldSight.Name(c);
      StringBuilder sb = new StringBuilder();
      sb.Append("You ").Append(w).Append(" wins - ").Append(n).Append(' ').Append(l).Append(" wins - ").Append(d).Append(" draws\n");
      if (CooldownLeft > 0f) sb.Append("Next duel in ").Append(Mathf.CeilToInt(CooldownLeft)).Append(" s\n");
      sb.Append('\n');
      if (hist.Count == 0) sb.Append("No duels yet - Train -> Duel, or say \"duel me\".");
      // Numbered from 1 with the newest entry first, because Save inserts at the front.
      for (int i = 0; i < hist.Count; i++) sb.Append(i + 1).Append(". ").Append(hist[i]).Append('\n');
      CardTitle = "Duel stats - you vs " + n;
      CardBody = sb.ToString().TrimEnd('\n');
      CardUntil = Time.time + CardSecs;
      Log("stats shown: " + w + "/" + l + "/" + d + ", " + hist.Count + " duel(s) listed");
      return "Duel stats: you " + w + " - " + n + " " + l + " - draws " + d + ".";
    }

    // --- the ticker: runs on the owner's machine; leaving, parting or a
    // --- real enemy stops the duel
    internal static void Tick() {
      if (!Active) return;
      try {
        Player me = Player.m_localPlayer;
        // me != Me also catches a different local player taking over.
        if (me == null || me != Me) { End(-1, "you left the world"); return; }
        if (C == null || Her == null || Her.IsDead()) { End(-1, "companion gone"); return; }
        if (me.IsDead()) { End(-1, "you died (not in the duel)"); return; }
        if (Vector3.Distance(me.transform.position, Her.transform.position) > 30f) { End(-1, "more than 30 m apart"); return; }
        string what;
        if (EnemyWithin(me.transform.position, 30f, out what)) { End(-1, what); return; }

        if (State == Phase.Countdown) {
          // With 2.3 s left, s is 3, so the digits shown are 3, 2, 1 and then "FIGHT!".
          int s = Mathf.CeilToInt(_countEnd - Time.time);
          string word = s > 0 ? s.ToString() : "FIGHT!";
          // Big is refreshed only when the word changes or has expired, so the 1.1 s timer is not
          // reset every frame.
          if (word != Big || Time.time > BigUntil) { Big = word; BigUntil = Time.time + 1.1f; }
          if (Time.time >= _countEnd) {
            // _nextEngage is set to 0 so the first fight tick engages her at once.
            State = Phase.Fight; _fightStart = Time.time; _fightEnd = Time.time + MaxSecs; _nextEngage = 0f;
            Big = "FIGHT!"; BigUntil = Time.time + 1.2f;
            Log("fight!");
          }
          return;
        }
        // fight
        if (Time.time >= _fightEnd) { End(0, "time up"); return; }
        if (Time.time >= _nextEngage) {
          _nextEngage = Time.time + 1f;
          CompanionCombatAI cai = C.GetComponent<CompanionCombatAI>();
          // Engages again if her AI dropped the fight or switched to another target.
          if (cai != null && (!cai.IsEngaged || cai.TargetCreature != Me)) cai.Engage(Me);
          var hw = C.GetComponent<Humanoid>()?.GetCurrentWeapon();
          // Weapons are sampled once per second, so a weapon held for less than a second may not
          // be listed.
          if (hw != null && hw.m_shared != null) _weaponsHer.Add(hw.m_shared.m_name.Replace("$item_", ""));
          var mw = Me.GetCurrentWeapon();
          if (mw != null && mw.m_shared != null) _weaponsMe.Add(mw.m_shared.m_name.Replace("$item_", ""));
        }
      } catch (Exception e) {
        Anomaly("tick: " + e.Message);
        // Any error ends the duel as stopped.
        End(-1, "error");
      }
    }

    /// <summary>
    /// Returns null outside the fight so the caller can skip drawing. For example, 95.4 s left
    /// reads "1:35".
    /// </summary>
    internal static string HudLine() {
      if (State != Phase.Fight || Me == null || Her == null) return null;
      float left = Mathf.Max(0f, _fightEnd - Time.time);
      return "DUEL  " + (int)(left / 60f) + ":" + ((int)(left % 60f)).ToString("00")
        + "   You " + Me.GetHealth().ToString("F0") + "/" + Me.GetMaxHealth().ToString("F0")
        + "   " + HerName() + " " + Her.GetHealth().ToString("F0") + "/" + Her.GetMaxHealth().ToString("F0");
    }

    // --- called from SkaldDuelDamagePatch on every blow ------------------
    // not in a duel but still within 3 s of one: blows between the
    // companion and the player are dropped
    internal static bool OnHit(Character victim, HitData hit) {
      // Returning true lets the damage land, and false drops it.
      try {
        Character atk = hit.GetAttacker(); // null for burning/poison/fall
        if (!Active) {
          if (Time.time < _graceUntil && atk != null && victim != null
              && ((atk.GetComponent<CompanionSetup>() != null && victim == Player.m_localPlayer)
                  || (atk == Player.m_localPlayer && victim.GetComponent<CompanionSetup>() != null)))
            return false; // a late blow after the duel lands on nobody
          return true;
        }
        // Hits on anyone outside the duel are left alone.
        if (!InDuel(victim)) return true;
        bool pair = atk != null && IsPair(atk, victim);
        // A self-hit, or damage with no attacker, skips this branch and goes on to the death check
        // below.
        if (atk != null && !pair && atk != victim) {
          End(-1, "something else hit " + (victim == Her ? HerName() : "you") + " (" + atk.m_name.Replace("$enemy_", "") + ")");
          return true; // a foreign blow is real: the fight dies and takes it
        }
        // During the countdown, damage with no attacker or from oneself still lands.
        if (State == Phase.Countdown) return !pair; // pair blows during countdown: ignored, nobody hurt
        float dmg = hit.GetTotalDamage();
        if (pair) {
          if (victim == Her) { _dmgMe += dmg; _bigMe = Mathf.Max(_bigMe, dmg); }
          else { _dmgHer += dmg; _bigHer = Mathf.Max(_bigHer, dmg); }
        }
        // The threshold is 1 hp. A victim on 20 hp hit for 19.5 is left at 0.5, which ends the
        // duel. Damage with no attacker can end it too and still picks a winner.
        if (victim.GetHealth() - dmg <= 1f) {
          Log(string.Format("{0} would have died: {1:F0} hp, hit {2:F0}", victim == Her ? HerName() : "you", victim.GetHealth(), dmg)
            + (pair ? "" : " (no attacker - burning/poison/fall)"));
          // The companion dying means the player wins (1), and the player dying means she wins
          // (2).
          End(victim == Her ? 1 : 2, "would have died");
          return false; // the killing blow never lands
        }
        return true;
      } catch (Exception e) {
        Anomaly("hit check: " + e.Message);
        // On error the hit passes through unchanged.
        return true;
      }
    }

    // --- called from SkaldDuelBlockPatch: blocks go on the scoreboard ----
    internal static void OnBlock(Humanoid who, Character attacker) {
      // Blocks are counted only during the fight, not the countdown.
      if (!Fighting) return;
      if (who == (Humanoid)Her && attacker == Me) _blkHer++;
      else if (who == Me && attacker == Her) _blkMe++;
    }
  }

  // during the fight, the companion and her owner count as enemies to each other
  [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new Type[]{typeof(Character), typeof(Character)})]
  internal static class SkaldDuelEnemyPatch {
    private static void Postfix(Character a, Character b, ref bool __result) {
      // It only turns false into true, and never makes an enemy friendly.
      if (!__result && SkaldDuel.Fighting && SkaldDuel.IsPair(a, b)) __result = true;
    }
  }

  // the check at its core: runs before every character ApplyDamage
  [HarmonyPatch(typeof(Character), "ApplyDamage")]
  internal static class SkaldDuelDamagePatch {
    /// <summary>
    /// Runs ahead of lower-priority prefixes, and returning false makes Harmony skip ApplyDamage
    /// itself.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Character __instance, HitData hit) {
      if (hit == null || __instance == null) return true;
      return SkaldDuel.OnHit(__instance, hit);
    }
  }

  // every successful block is passed on to the duel scoreboard
  [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
  internal static class SkaldDuelBlockPatch {
    private static void Postfix(Humanoid __instance, Character attacker, bool __result) {
      // Only successful blocks are counted, and any exception is swallowed so blocking is never
      // disturbed.
      try { if (__result) SkaldDuel.OnBlock(__instance, attacker); }
      catch (Exception) { }
    }
  }
}
