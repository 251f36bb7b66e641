/*
 * Builds the key-hint text shown for a companion and the full reference list of controls. Lines
 * picks up to three hints from her state: whether she is resting, whether anyone is fighting,
 * including untamed creatures targeting the local player, and whether her bag is nearly full. Each
 * key label switches to the controller button while a gamepad is active. Used counts uses per
 * action in the local player's custom data, through a dictionary cache that is reloaded when the
 * local player changes. FullList formats a fixed table of actions with their keyboard and
 * controller bindings.
 */
using UnityEngine;

namespace Companions {
/// <summary>Short key hints for a companion, and the full list of keys.</summary>
internal static class SkaldHints {
  /// <summary>
  /// The custom-data key under which the counts are saved.
  /// </summary>
  private const string Key = "Skald_HintUses";
  private static System.Collections.Generic.Dictionary<string, int> _uses;
  private static Player _usesOf;

  /// <summary>
  /// Loaded once per local player, from its custom data, as "name=count;" pairs. Malformed parts are
  /// skipped. Another character, or the first player after a call with none, loads its own.
  /// </summary>
  private static System.Collections.Generic.Dictionary<string, int> Uses() {
    // The cache is reused only for the same player object.
    if (_uses != null && _usesOf == Player.m_localPlayer)
      return _uses;
    _usesOf = Player.m_localPlayer;
    _uses = new System.Collections.Generic.Dictionary<string, int>();
    try {
      Player p = Player.m_localPlayer;
      string s;
      // With no saved entry the dictionary stays empty.
      if (p != null && p.m_customData.TryGetValue(Key, out s))
        foreach (string part in s.Split(';')) {
          // "copper=3" splits into two parts and parses to 3. The empty piece after the final ';',
          // or "a=b=c", does not have two parts and is skipped.
          string[] kv = part.Split('=');
          int n;
          if (kv.Length == 2 && int.TryParse(kv[1], out n))
            _uses[kv[0]] = n;
        }
    } catch (System.Exception) { }
    return _uses;
  }

  internal static void Used(string what) {
    try {
      var u = Uses();
      int n;
      // A missing name reads as 0.
      u.TryGetValue(what, out n);
      // Counts stop at 99, and nothing is rewritten after that.
      if (n >= 99)
        return;
      // The cache is updated before the player check, so with no player the count changes but is
      // not saved.
      u[what] = n + 1;
      Player p = Player.m_localPlayer;
      if (p == null)
        return;
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      // The whole dictionary is rewritten each time; {bag: 2, order: 5} becomes "bag=2;order=5;".
      foreach (var kv in u)
        sb.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
      p.m_customData[Key] = sb.ToString();
    } catch (System.Exception) { }
  }

  private static bool Show(string what) {
    // A missing setting counts as "Always"; any value except "Off", in any case, shows the hint.
    return !string.Equals(ModConfig.QuickHints?.Value ?? "Always", "Off", System.StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Read on every call, so labels follow the input device currently in use.
  /// </summary>
  private static bool Pad { get { return ZInput.IsGamepadActive(); } }

  /// <summary>The key in yellow bold - the controller one while a gamepad is in use.</summary>
  private static string KeyLabel(string kb, string pad) { return "[<color=yellow><b>" + (Pad ? pad : kb) + "</b></color>] "; }

  /// <summary>
  /// The direct-target key's name, with "Semicolon" shown as ";"; ";" is also used when the setting
  /// does not exist.
  /// </summary>
  internal static string Order { get { return ModConfig.DirectTargetKey == null ? ";" : ModConfig.DirectTargetKey.Value.ToString().Replace("Semicolon", ";"); } }

  /// <summary>The lines the player can act on right now, at most three.</summary>
  internal static string Lines(CompanionSetup c) {
    try {
      if (c == null)
        return "";
      // Here a missing setting hides all hints.
      if (ModConfig.QuickHints == null || string.Equals(ModConfig.QuickHints.Value, "Off", System.StringComparison.OrdinalIgnoreCase))
        return "";
      var hints = new System.Collections.Generic.List<string>();
      CompanionRest rest = c.GetComponent<CompanionRest>();
      CompanionCombatAI com = c.GetComponent<CompanionCombatAI>();
      Humanoid hum = c.GetComponent<Humanoid>();
      bool asleep = rest != null && rest.IsResting;
      // An active help order counts as fighting.
      bool fighting = (com != null && com.IsEngaged) || SkaldOrders.HelpActive(c);
      if (!fighting) { // a monster after the local player nearby counts as a fight too
        Player op = Player.m_localPlayer;
        foreach (Character ch in Character.GetAllCharacters())
          if (ch && !ch.IsPlayer() && !ch.IsDead() && !ch.IsTamed()) {
            BaseAI ai = ch.GetBaseAI();
            // Counts as a fight: a living, untamed non-player within 30 m whose AI is targeting
            // the local player.
            if (ai != null && op != null && ai.GetTargetCreature() == op && Vector3.Distance(ch.transform.position, op.transform.position) < 30f) {
              fighting = true;
              break;
            }
          }
      }
      // This first line is always added, so the list can reach four lines before it is trimmed.
      hints.Add(KeyLabel("J", "LT + View") + "HELP   " + KeyLabel("hold J", "hold LT + View") + "Ops");
      if (asleep && Show("help"))
        hints.Add(KeyLabel("J", "LT + View") + "wake up and come (HELP)");
      if (fighting && Show("order"))
        hints.Add(KeyLabel(Order + " at an enemy", "A at an enemy") + "attack that one");
      Inventory inv = hum != null ? hum.GetInventory() : null;
      if (inv != null && inv.GetEmptySlots() <= 2 && Show("bag"))
        hints.Add(KeyLabel("E", "A") + "its bag - it is almost full");
      // The earliest lines are kept; with all four present, the bag hint is dropped.
      if (hints.Count > 3)
        hints.RemoveRange(3, hints.Count - 3); // at most three lines
      // The result starts with a newline so it can go below other text.
      return hints.Count > 0 ? "\n" + string.Join("\n", hints.ToArray()) : "";
    } catch (System.Exception) { return ""; }
  }

  internal static string FullList() {
    string order = Order;
    // "F9" is used when the setting does not exist.
    string panelKey = ModConfig.ConfigPanelKey != null ? ModConfig.ConfigPanelKey.Value.ToString() : "F9";
    // Each row holds an action, its keyboard binding and its controller binding.
    string[,] rows = {
      { "HELP - wake, come, fight 2 min", "tap J", "LT + View" },
      { "Ops panel (this window)", "hold J", "hold LT + View" },
      { "Her bag", "E looking at her, or open yours next to her", "A looking at her, or open yours next to her" },
      { "Companion wheel", "hold E looking at her", "hold A looking at her" },
      { $"Order: door / bed / fire / station / ground / enemy", $"{order} pointed at it", "A pointed at it" },
      { "Come to me (all your companions)", $"hold {order}", "hold A at nothing" },
      { "Talk", "chat: \"Name, ...\" (no name needed while talking)", "voice: hold RB" },
      { "Voice push-to-talk", "hold Z", "hold RB" },
      { "Go to bed (night, nearest bed 60 m)", "wheel ZZZ or Ops", "wheel ZZZ or Ops" },
      { "Farm zones", "Left Alt + " + order, "Ops panel" },
      { "Settings", panelKey, "Ops panel" },
      { "Bag check", "chat: \"Name, bag\" or ask \"do you have copper?\"", "voice: the same" },
      { "Skill check", "chat: \"Name, skills\" or ask \"what level is your bow skill?\"", "voice: the same" },
      { "Commands card", "wheel > Knowledge > X", "wheel > Knowledge > X" },
      { "Pets wheel (pets mod)", "hold H", "LT + Y" },
    };
    var sb = new System.Text.StringBuilder();
    sb.Append("<b>ACTION</b>  -  <b>keyboard / mouse</b>  |  <b>controller</b>\n\n");
    for (int i = 0; i < rows.GetLength(0); i++)
      sb.Append("<color=#f5d76e>").Append(rows[i, 0]).Append("</color>\n   ").Append(rows[i, 1]).Append("   |   ").Append(rows[i, 2]).Append('\n');
    return sb.ToString();
  }
}
}
