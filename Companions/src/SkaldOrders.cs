using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Companions
{
  // Critical orders (LT + View) that cut through anything in progress, and the
  // HELP latch.
  internal static class SkaldOrders
  {
    /// <summary>
    /// Holds the Time.time at which HELP ends, by instance. Entries are never removed; expiry is a
    /// comparison in HelpActive.
    /// </summary>
    private static readonly Dictionary<int, float> _helpUntil = new Dictionary<int, float>();
    // Why a companion stays up until morning, by instance.
    private static readonly Dictionary<int, string> _stayUp = new Dictionary<int, string>();
    internal static DateTime LastOrderAt = DateTime.MinValue;
    internal const float HelpSeconds = 120f;
    internal const float TeleportCooldown = 120f;
    /// <summary>
    /// This starts at 0, so the first teleport of a session is always available.
    /// </summary>
    private static float _nextTeleport;
    private static float _ownerLastHitAt = -99f;
    private static Character _ownerLastHit;
    /// <summary>
    /// Boss instance IDs that have already called HELP.
    /// </summary>
    private static readonly HashSet<int> _bossCalled = new HashSet<int>();
    internal static string UpgradeNote;
    private static float _nextBossScan;

    internal static void StayUp(CompanionSetup c, string why)
    {
      // A stay-up is recorded only at night, so daytime orders leave no stay-up behind.
      if (c == null || !EnvMan.IsNight()) return;
      int id = c.GetInstanceID();
      if (_stayUp.ContainsKey(id)) return;     // first reason sticks for the night
      _stayUp[id] = why;
      CompanionsPlugin.Log.LogInfo("[Rest] stays up until morning: " + why);
    }

    internal static string StayingUp(CompanionSetup c)
    {
      string why;
      return c != null && _stayUp.TryGetValue(c.GetInstanceID(), out why) ? why : null;
    }

    internal static void ClearStayUp(CompanionSetup c)
    {
      if (c != null) _stayUp.Remove(c.GetInstanceID());
    }

    // The Go to Bed order: its outcome, or "No companion.", is shown to the
    // player either way.
    internal static string GoToBed(CompanionSetup c)
    {
      CompanionRest r = c != null ? c.GetComponent<CompanionRest>() : null;
      string msg = r != null ? r.GoToBedOrder() : "No companion.";
      Player me = Player.m_localPlayer;
      if (me != null) me.Message(MessageHud.MessageType.Center, msg);
      SkaldHints.Used("bed");
      return msg;
    }

    // Morning ends every stay: the companions pick up where they left off.
    internal static void Morning()
    {
      if (_stayUp.Count == 0) return;
      _stayUp.Clear();
      CompanionsPlugin.Log.LogInfo("[Rest] morning - stay-up orders cleared");
    }

    // One pipe for every verb that moves a companion or stops a day's work:
    // it keeps them up for the night, stops practice (and, unless the verb is
    // about training or a duel, training and the duel too) and cancels a bed
    // or hearth trip in one motion. Returns true when a rest or trip was
    // actually cancelled.
    internal static bool Wake(CompanionSetup c, string why)
    {
      try
      {
        if (c == null) return false;
        StayUp(c, why);
        LastOrderAt = DateTime.Now;
        SkaldPractice.Stop("order: " + why);
        // The test is a case-insensitive substring match, so any reason containing "train" or
        // "duel" keeps training and the duel running.
        if (why.IndexOf("train", StringComparison.OrdinalIgnoreCase) < 0 &&
            why.IndexOf("duel", StringComparison.OrdinalIgnoreCase) < 0)
        {
          SkaldPractice.SetTraining(c, false, "order: " + why);
          SkaldDuel.Stop("order: " + why);
        }
        CompanionRest r = c.GetComponent<CompanionRest>();
        // Returns false when nothing was cancelled, but the stay-up and the practice stop have
        // already been applied by then.
        if (r == null || (!r.IsResting && !r.IsNavigating)) return false;
        r.CancelDirected();
        CompanionsPlugin.Log.LogInfo("[Rest] woken by " + why);
        return true;
      }
      catch (Exception ex)
      {
        CompanionsPlugin.Log.LogWarning("[Rest] wake failed: " + ex.Message);
        return false;
      }
    }

    internal static bool HelpActive(CompanionSetup c)
    {
      if (c == null) return false;
      float t;
      return _helpUntil.TryGetValue(c.GetInstanceID(), out t) && Time.time < t;
    }

    internal static int EffectiveStance(CompanionSetup c)
    {
      int s = c != null ? c.GetCombatStance() : 0;
      // Stance 1 drops to 0 while duelling or while HELP lasts; every other stance passes through,
      // and a null companion reads as 0.
      if (s == 1 && SkaldDuel.IsDueling(c)) return 0;   // mid-duel
      return (s == 1 && HelpActive(c)) ? 0 : s;
    }

    internal static void NoteOwnerHit(Character victim)
    {
      _ownerLastHit = victim;
      _ownerLastHitAt = Time.time;
    }

    // HELP mode: engage the enemy the owner hit in the last 10 s while it is
    // within sight range of the owner, or failing that the closest enemy
    // within 30 m of the owner that is targeting the owner.
    internal static Character HelpTarget(CompanionSetup c, Character me)
    {
      try
      {
        if (!HelpActive(c) || me == null) return null;
        Player player = Player.m_localPlayer;
        if (player == null) return null;
        Vector3 pp = player.transform.position;
        // The owner's last hit wins over any closer attacker, and its range is the sight range
        // from the owner rather than the 30 m cap.
        if (_ownerLastHit != null && Time.time - _ownerLastHitAt < 10f &&
            !_ownerLastHit.IsDead() && _ownerLastHit.GetHealth() > 0f &&
            !_ownerLastHit.IsPlayer() && !_ownerLastHit.IsTamed() &&
            BaseAI.IsEnemy(me, _ownerLastHit) &&
            Vector3.Distance(pp, _ownerLastHit.transform.position) < ModConfig.SightRange.Value)
          return _ownerLastHit;
        Character best = null;
        // The comparison is strict, so an enemy exactly 30 m from the owner is never picked.
        float bestDist = 30f;
        foreach (Character ch in Character.GetAllCharacters())
        {
          if (ch == null || ch.IsDead() || ch.IsPlayer() || ch.IsTamed()) continue;
          if (!BaseAI.IsEnemy(me, ch)) continue;
          BaseAI b = ch.GetBaseAI();
          // Only enemies whose current target is the owner qualify, not those fighting the
          // companion.
          if (b == null || b.GetTargetCreature() != player) continue;
          float d = Vector3.Distance(pp, ch.transform.position);
          if (d < bestDist) { bestDist = d; best = ch; }
        }
        return best;
      }
      catch (Exception) { return null; }
    }

    // Any stance but 1: the enemy the owner hit in the last 10 s, while it is
    // within sight range of the owner.
    internal static Character AssistTarget(CompanionSetup c, Character me)
    {
      try
      {
        if (c == null || me == null || c.GetCombatStance() == 1) return null;
        Player player = Player.m_localPlayer;
        if (player == null || _ownerLastHit == null) return null;
        if (Time.time - _ownerLastHitAt > 10f) return null;
        Character e = _ownerLastHit;
        if (e.IsDead() || e.GetHealth() <= 0f || e.IsPlayer() || e.IsTamed()) return null;
        if (!BaseAI.IsEnemy(me, e)) return null;
        if (Vector3.Distance(player.transform.position, e.transform.position) > ModConfig.SightRange.Value) return null;
        return e;
      }
      catch (Exception) { return null; }
    }

    private static void BossScan(Player p)
    {
      if (!ModConfig.BossCallsCompanion.Value) return;
      if (Time.time < _nextBossScan) return;
      // The scan runs at most every 2 s, and the timer advances even when the player has no
      // companion.
      _nextBossScan = Time.time + 2f;
      if (!SkaldNewCompanion.HasOne(p)) return;
      foreach (Character ch in Character.GetAllCharacters())
      {
        if (ch == null || !ch.IsBoss()) continue;
        if (ch.IsDead() || ch.GetHealth() <= 0f) continue;
        if (Vector3.Distance(ch.transform.position, p.transform.position) > 60f) continue;
        // Add returns false for a boss already seen, so each boss instance calls HELP at most
        // once; the set is never cleared.
        if (!_bossCalled.Add(ch.GetInstanceID())) continue;
        CompanionsPlugin.Log.LogInfo("[Help] boss " + ch.m_name + " near you - calling your companion (all hands)");
        // Every new boss found in one scan calls HELP again, which restarts the HELP window each
        // time.
        Help(p, "boss " + ch.m_name.Replace("$enemy_", ""));
      }
    }

    internal static void Help(Player p, string why)
    {
      try
      {
        if (p == null || !SkaldGate.Check("help", true)) return;   // suspended world
        CompanionSetup c = SkaldCall.LoadedOwn(p);
        if (c == null) { SkaldCall.Call(p, "HELP " + why); return; }   // stored: she comes home
        ZNetView view = c.GetComponent<ZNetView>();
        ZDO zdo = view.GetZDO();
        // Ownership is claimed so the ZDO writes below come from the owner.
        if (!view.IsOwner()) view.ClaimOwnership();
        string name = zdo.GetString(CompanionSetup.NameHash, "");
        if (name.Length == 0) name = "Your companion";
        Wake(c, "HELP (" + why + ")");
        SkaldLife.OwnerTookOver(c, zdo, "HELP (" + why + ")");
        zdo.Set(CompanionSetup.ActionModeHash, CompanionActionMode.Follow);
        c.SetStayHome(false);
        c.SetFollow(true);
        c.ApplyFollowMode(CompanionActionMode.Follow, false);
        // A repeat HELP restarts the 120 s window from now instead of adding to it.
        _helpUntil[c.GetInstanceID()] = Time.time + HelpSeconds;
        SkaldHints.Used("help");
        Vector3 here = p.transform.position;
        float dist = Vector3.Distance(c.transform.position, here);
        // The warp here skips the teleport cooldown and does not spend it, so HELP can bring her
        // over even while Teleport is refusing.
        if (dist > 15f) PortalPatches.WarpCompanion(zdo.m_uid, here);
        CompanionsPlugin.Log.LogInfo(string.Format("[Help] {0}: {1} {2:F0} m away - awake, Stay Home off, following, fight mode for {3:F0} s",
          why, name, dist, HelpSeconds) + (dist > 15f ? " (brought next to you)" : ""));
        p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(name + " is coming - ready to fight!"));
        CompanionTalk.Bark(c.gameObject, "called");
        // The stuck check runs only when she was not warped, since a warped companion is already
        // next to the player.
        if (dist <= 15f && CompanionsPlugin.Instance != null) CompanionsPlugin.Instance.StartCoroutine(StuckCheck(p, c, name));
      }
      catch (Exception ex)
      {
        CompanionsPlugin.Log.LogError("[Help] HELP failed: " + ex.Message);
      }
    }

    // If she has moved less than 2 m in 8 s while still more than 8 m off,
    // she is stuck - say so and teleport.
    private static IEnumerator StuckCheck(Player p, CompanionSetup c, string nm)
    {
      // The start position is taken before the wait, which makes the 2 m test cover the full 8 s.
      Vector3 start = c != null ? c.transform.position : Vector3.zero;
      yield return new WaitForSeconds(8f);
      // A destroyed player or companion compares equal to null here, which ends the check.
      if (p == null || c == null) yield break;
      Vector3 now = c.transform.position;
      float stillDist = Vector3.Distance(now, p.transform.position);
      if (stillDist > 8f && Vector3.Distance(now, start) < 2f)
      {
        CompanionsPlugin.Log.LogInfo(string.Format("[Help] {0} looks stuck ({1:F0} m away, moved {2:F1} m in 8 s) - teleport",
          nm, stillDist, Vector3.Distance(now, start)));
        // Teleport can still refuse because of the cooldown or portal-blocked items.
        Teleport(p, "stuck after HELP");
      }
    }

    internal static float TeleportLeft() { return Mathf.Max(0f, _nextTeleport - Time.time); }

    internal static string Clock(float s)
    {
      // For example, 75.2 s rounds up to 76 and shows as "1:16".
      int t = Mathf.CeilToInt(s);
      return (t / 60) + ":" + (t % 60).ToString("00");
    }

    internal static bool Teleport(Player p, string why)
    {
      try
      {
        if (p == null || !SkaldGate.Check("teleport", true)) return false;   // suspended world
        CompanionSetup c = SkaldCall.LoadedOwn(p);
        if (c == null) { p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap("Your companion is not nearby - use HELP to call them.")); return false; }
        ZNetView view = c.GetComponent<ZNetView>();
        ZDO zdo = view.GetZDO();
        string name = zdo.GetString(CompanionSetup.NameHash, "Your companion");
        float left = TeleportLeft();
        if (left > 0f)
        {
          p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap("Teleport ready in " + Clock(left) + "."));
          CompanionsPlugin.Log.LogInfo(string.Format("[Help] teleport refused ({0}): cooldown {1:F0} s", why, left));
          return false;
        }
        // Items that may not pass a portal keep her from teleporting: say so
        // and do not spend the cooldown.
        Humanoid bag = c.GetComponent<Humanoid>();
        // The bag is checked before the cooldown is touched, so a refusal costs nothing.
        if (bag != null && bag.GetInventory() != null && !bag.GetInventory().IsTeleportable())
        {
          p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(name + " carries metal or other items that cannot go through a portal - no teleport."));
          CompanionsPlugin.Log.LogInfo("[Help] teleport refused (" + why + "): portal-blocked items in her bag");
          return false;
        }
        if (!view.IsOwner()) view.ClaimOwnership();
        Wake(c, "teleport");
        Vector3 from = c.transform.position;
        PortalPatches.WarpCompanion(view.GetZDO().m_uid, p.transform.position);
        // The cooldown is spent only after the warp call, and it is one timer for any companion.
        _nextTeleport = Time.time + TeleportCooldown;
        CompanionsPlugin.Log.LogInfo(string.Format("[Help] teleported ({0}) from {1:F0} to {2:F0}, cooldown {3:F0} s",
          why, from, p.transform.position, TeleportCooldown));
        p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(name + " is next to you."));
        return true;
      }
      catch (Exception ex)
      {
        CompanionsPlugin.Log.LogError("[Help] teleport failed: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// A value of -1 means no chord is in progress.
    /// </summary>
    private static float _chordAt = -1f;
    internal static float ChordReleasedAt = -99f;   // keeps the input filter on briefly after release
    internal const float OpsHoldSeconds = 0.6f;     // hold > 0.6 s opens the Ops window
    private static bool _chordOpened;

    // The current gamepad from the Input System, or null.
    private static UnityEngine.InputSystem.Gamepad Pad()
    {
      // Reading the Input System can throw when it is not active, and that is treated as no pad.
      try { return UnityEngine.InputSystem.Gamepad.current; } catch (Exception) { return null; }
    }

    internal static bool LtHeld()
    {
      try
      {
        UnityEngine.InputSystem.Gamepad g = Pad();
        // If the pad does not report LT past 0.5, ZInput's trigger is tried; View has no such
        // fallback.
        if (g != null && g.leftTrigger.ReadValue() > 0.5f) return true;
      }
      catch (Exception) { }
      try { return ZInput.GetJoyLTrigger() > 0.5f; } catch (Exception) { return false; }
    }

    // The View (select) button.
    internal static bool ViewHeld()
    {
      try
      {
        UnityEngine.InputSystem.Gamepad g = Pad();
        return g != null && g.selectButton.isPressed;
      }
      catch (Exception) { return false; }
    }

    internal static bool ChordHeld()
    {
      return LtHeld() && ViewHeld();
    }

    private static bool Busy(Player p)
    {
      return p.InIntro() ||
        (Chat.instance != null && Chat.instance.HasFocus()) ||
        Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() ||
        InventoryGui.IsVisible() || StarterCompanionPanel.Instance != null ||
        SkaldOpsPanel.IsOpen ||
        (CompanionRadialMenu.Instance != null && CompanionRadialMenu.Instance.IsVisible) ||
        SkaldCursor.OpenWindow().Length > 0;   // build/inventory/map/message: not HELP time
    }

    // A short press of LT + View calls HELP; holding it opens the Ops window.
    internal static void Tick()
    {
      Player p = Player.m_localPlayer;
      if (p == null) { _chordAt = -1f; return; }
      // The note is shown once, only after the HUD exists, and then cleared.
      if (UpgradeNote != null && Hud.instance != null) { p.Message(MessageHud.MessageType.TopLeft, UpgradeNote); UpgradeNote = null; }
      // A boss scan failure is logged and kept apart, so chord handling still runs.
      try { BossScan(p); } catch (Exception ex) { CompanionsPlugin.Log.LogWarning("[Help] boss scan: " + ex.Message); }
      bool held = ChordHeld();
      if (_chordAt < 0f)
      {
        // A chord that starts while a window or text field is up is ignored, but one already being
        // held carries on if a window opens. Unscaled time keeps the hold length independent of
        // the time scale.
        if (held && !Busy(p)) { _chordAt = Time.unscaledTime; _chordOpened = false; }
        return;
      }
      if (held)
      {
        // For example, a press at 10.0 s opens the Ops window at 10.6 s, and releasing it
        // afterwards no longer fires HELP.
        if (!_chordOpened && Time.unscaledTime - _chordAt >= OpsHoldSeconds)
        {
          _chordOpened = true;                       // the Ops window consumed this
          SkaldOpsPanel.Open("LT + View");
        }
        return;
      }
      ChordReleasedAt = Time.unscaledTime;           // hold the filter past release
      bool fire = !_chordOpened;
      _chordAt = -1f;
      // A short press fires HELP only when the player has a companion; otherwise the release just
      // ends the chord.
      if (fire && SkaldNewCompanion.HasOne(p)) Help(p, "LT + View");
    }
  }

  // While the chord is held, for 0.3 s after its release, and while the Ops
  // window is open, the map, chat and back buttons read false, so the chord
  // does not open the map or close anything.
  [HarmonyPatch]
  internal static class SkaldOrdersInputFilter
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      var targets = new List<MethodBase>();
      foreach (MethodInfo m in typeof(ZInput).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
      {
        // All GetButton, GetButtonDown and GetButtonUp overloads that return bool and take the
        // action name first are patched.
        if (m.Name != "GetButton" && m.Name != "GetButtonDown" && m.Name != "GetButtonUp") continue;
        ParameterInfo[] pis = m.GetParameters();
        if (m.ReturnType == typeof(bool) && pis.Length >= 1 && pis[0].ParameterType == typeof(string) &&
          !m.IsGenericMethodDefinition)
          targets.Add(m);
      }
      if (targets.Count == 0)
        CompanionsPlugin.Log.LogError(
          "Anomaly Detected - QuareTec: ZInput.GetButton* not found - LT + View may also open the map (Valheim changed).");
      return targets;
    }

    // The guard matches the action name passed as the first argument.
    private static void Postfix(object[] __args, ref bool __result)
    {
      try
      {
        // Only a true result is ever turned false, so the filter can never invent a press.
        if (!__result || __args == null || __args.Length == 0) return;
        string action = __args[0] as string;
        if (action != "JoyMap" && action != "JoyChat" && action != "JoyBack") return;
        // The 0.3 s after release is measured on unscaled time, the same clock Tick stamps
        // ChordReleasedAt with.
        if ((SkaldOrders.LtHeld() && SkaldOrders.ViewHeld()) ||
            Time.unscaledTime - SkaldOrders.ChordReleasedAt < 0.3f ||
            SkaldOpsPanel.IsOpen)
          __result = false;
      }
      catch (Exception) { }
    }
  }
}
