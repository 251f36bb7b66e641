using System.Collections.Generic;
using UnityEngine;

namespace Companions {
/// <summary>Shared by the two "dungeon" patches: staying behind on a portal, and the "which dungeon" line.</summary>
internal static class SkaldDungeon {
  /// <summary>Dungeons put their inside far above the world.</summary>
  internal const float InteriorY = 3000f;

  /// <summary>
  /// A value of 0 means the mask has not been computed yet.
  /// </summary>
  private static int _mask;
  private static int Mask {
    get {
      if (_mask == 0)
        _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
      return _mask;
    }
  }

  internal static bool Inside(Vector3 p) { return p.y > InteriorY; }

  internal static bool Teleporting(GameObject go) {
    if (!go) return false;
    Player p = go.GetComponent<Player>();
    return p != null && p.IsTeleporting();
  }

  /// <summary>When the owner last teleported; the rescue check waits a moment after it.</summary>
  internal static float LastOwnerTeleport = -999f;

  /// <summary>True for 15 s after the owner's last teleport.</summary>
  internal static bool RecentLoadScreen { get { return Time.time - LastOwnerTeleport < 15f; } }

  /// <summary>Find a walkable, reachable spot next to the owner - clear ground, standing room, no wall between them, and not next to a portal.</summary>
  internal static Vector3 SafeSpot(Transform who, bool preferFront) {
    // Only the horizontal facing is used. If the owner looks almost straight up or down, it falls
    // back to world forward.
    Vector3 owner = who.position;
    try {
      Vector3 f = who.forward;
      f.y = 0f;
      if (f.sqrMagnitude < 0.01f)
        f = Vector3.forward;
      f.Normalize();
      Vector3 side = Vector3.Cross(Vector3.up, f);
      // The preferred side comes first, then its diagonals, then the flanks, and the opposite side
      // last.
      Vector3[] dirs = preferFront
          ? new Vector3[] { f, (f + side).normalized, (f - side).normalized, side, -side, -f }
          : new Vector3[] { -f, (-f + side).normalized, (-f - side).normalized, side, -side, f };
      // All six directions are tried at 2.2 m, then at 1.5 m, then at 3 m, so 18 candidates at
      // most.
      foreach (float dist in new float[] { 2.2f, 1.5f, 3f })
        foreach (Vector3 d in dirs) {
          Vector3 spot;
          if (Try(owner, owner + d * dist, out spot))
            return spot;
        }
      CompanionsPlugin.Log.LogInfo($"[Dungeon] no clear spot next to the owner at {owner:F1} - placing her on his own spot");
    } catch (System.Exception e) {
      CompanionsPlugin.Log.LogWarning("[Dungeon] safe spot check failed: " + e.Message);
    }
    // Also reached after an exception. She goes onto the owner's own spot, raised 0.3 m.
    return owner + Vector3.up * 0.3f;
  }

  private static bool Try(Vector3 o, Vector3 c, out Vector3 spot) {
    spot = c;
    Vector3 ot = o + Vector3.up * 1.0f; // waist height - either side of a doorway
    Vector3 ct = c + Vector3.up * 1.0f;
    if (Physics.Linecast(ot, ct, Mask, QueryTriggerInteraction.Ignore))
      return false; // a wall or a closed door between them
    RaycastHit hit;
    // The ray starts 1.5 m above the candidate and reaches 4 m, so ground up to 2.5 m below it is
    // found.
    if (!Physics.Raycast(ct + Vector3.up * 0.5f, Vector3.down, out hit, 4f, Mask, QueryTriggerInteraction.Ignore))
      return false; // steep rock, a hole, the end of a board or a drop - not ground
    if (Mathf.Abs(hit.point.y - o.y) > 1.2f)
      return false; // ground found, but too far above or below the owner
    Vector3 g = hit.point;
    // Standing room check: a 0.35 m capsule from 0.6 m to 1.6 m above the ground. Any overlap
    // rejects the spot.
    if (Physics.CheckCapsule(g + Vector3.up * 0.6f, g + Vector3.up * 1.6f, 0.35f, Mask, QueryTriggerInteraction.Ignore))
      return false;
    if (NearDoorway(g))
      return false;
    // Raised 0.1 m so she is not placed into the ground.
    spot = g + Vector3.up * 0.1f;
    return true;
  }

  private static bool NearDoorway(Vector3 p) {
    // Searches all layers and includes triggers, so any collider under a Teleport within 2.5 m
    // counts.
    foreach (Collider h in Physics.OverlapSphere(p, 2.5f, ~0, QueryTriggerInteraction.Collide))
      if (h && h.GetComponentInParent<Teleport>() != null)
        return true;
    return false;
  }

  /// <summary>If she is on the other side of a portal, far behind inside, or cannot walk any closer to the owner inside for 4 s, bring her over.</summary>
  private class State { public Vector3 Last; public float StuckFor; public float Cool; }
  /// <summary>
  /// Keyed by instance ID. This holds the last reference position, the stuck timer and the cooldown
  /// per companion.
  /// </summary>
  private static readonly Dictionary<int, State> _states = new Dictionary<int, State>();

  internal static bool NeedsRescue(Component ai, Vector3 me, Vector3 owner, float dist, bool fighting, float dt) {
    int id = ai.GetInstanceID();
    State s;
    if (!_states.TryGetValue(id, out s))
      _states[id] = s = new State { Last = me };
    // For 3 s after a rescue, her position is only tracked and the stuck timer stays at zero.
    if (s.Cool > 0f) {
      s.Cool -= dt;
      s.Last = me;
      s.StuckFor = 0f;
      return false;
    }
    // Right after a landing or an owner teleport, wait before reading "stuck".
    if (Time.time - LandedAt < 5f || Time.time - LastOwnerTeleport < 3f) {
      s.StuckFor = 0f;
      s.Last = me;
      return false;
    }
    // One of them is inside while the other is outside.
    bool inH = Inside(me), inO = Inside(owner);
    // A height gap over 1000 m means one of them is at interior height (above 3000) and the other
    // is in the world.
    if (Mathf.Abs(me.y - owner.y) > 1000f && dist > 10f) {
      CompanionsPlugin.Log.LogInfo($"[Dungeon] she was left {(inH ? "inside" : "outside")} while the owner is {(inO ? "inside" : "outside")} ({dist:F0} m) - bringing her to the owner");
      s.Cool = 3f;
      return true;
    }
    // If neither is inside, she is fighting, or she is within 5 m, she is not stuck, so the timer
    // restarts.
    if (!(inH || inO) || fighting || dist < 5f) {
      s.StuckFor = 0f;
      s.Last = me;
      return false;
    }
    if (dist > 25f) {
      CompanionsPlugin.Log.LogInfo($"[Dungeon] she fell {dist:F0} m behind inside - bringing her to the owner");
      s.Cool = 3f;
      return true;
    }
    // Only a move of over 1.5 m from the reference point counts as progress. Creeping less than
    // that for 4 s still counts as stuck.
    if (Vector3.Distance(me, s.Last) > 1.5f) {
      s.StuckFor = 0f;
      s.Last = me;
      return false;
    }
    // With dt = 0.5, the ninth tick without progress reaches 4.5 s and triggers the rescue.
    s.StuckFor += dt;
    if (s.StuckFor > 4f) {
      CompanionsPlugin.Log.LogInfo($"[Dungeon] she could not find a way to the owner inside (no progress 4 s, {dist:F1} m, at {me:F1}) - bringing her to the owner");
      s.Cool = 3f;
      return true;
    }
    return false;
  }

  /// <summary>A spoken name for the dungeon at this position, read from its prefab name.</summary>
  internal static string PlaceName(Vector3 pos) {
    try {
      Location loc = Location.GetLocation(pos);
      if (loc == null)
        return "a dungeon";
      string n = Utils.GetPrefabName(loc.gameObject); // e.g. "DvergrMineTrolls_heath1b"
      // StartsWith checks match the prefab name prefix, whatever the case. Dvergr matches anywhere
      // in the name.
      if (n.StartsWith("TrollCave", System.StringComparison.OrdinalIgnoreCase))
        return "a troll cave";
      if (n.StartsWith("SunkenCrypt", System.StringComparison.OrdinalIgnoreCase))
        return "a sunken crypt";
      if (n.StartsWith("Crypt", System.StringComparison.OrdinalIgnoreCase))
        return "a burial chamber";
      if (n.StartsWith("MountainCave", System.StringComparison.OrdinalIgnoreCase))
        return "a frost cave";
      if (n.IndexOf("Dvergr", System.StringComparison.OrdinalIgnoreCase) >= 0)
        return "an infested mine";
      if (n.StartsWith("MorgenHole", System.StringComparison.OrdinalIgnoreCase))
        return "a morgen hole";
      return "a dungeon (" + n + ")";
    } catch (System.Exception) { return "a dungeon"; }
  }

  /// <summary>
  /// Empty means the last recorded landing was not inside a dungeon.
  /// </summary>
  private static string _lastPlace = "";

  /// <summary>When the last landing happened; the rescue check waits a moment after it.</summary>
  internal static float LandedAt = -999f;

  /// <summary>One memory line per portal crossing: into a dungeon, back out of it, or through an ordinary portal.</summary>
  internal static void OnLanded(Vector3 pos, List<ZDOID> ids) {
    try {
      Player lp = Player.m_localPlayer;
      string owner = lp != null ? lp.GetPlayerName() : "my owner";
      string line;
      if (Inside(pos)) {
        // The place is kept so the next landing outside can name the dungeon she left.
        _lastPlace = PlaceName(pos);
        line = "I went into " + _lastPlace + " with " + owner + ".";
        // The rapport engine picks this up as a lived moment.
        SkaldContext.Moment("you and your owner just entered " + _lastPlace);
      } else if (_lastPlace.Length > 0) {
        line = "I came back out of " + _lastPlace + " with " + owner + ".";
        _lastPlace = "";
      } else
        line = "I came through a portal with " + owner + ".";
      CompanionsPlugin.Log.LogInfo("[Dungeon] " + line);
      foreach (ZDOID id in ids) {
        // If ZDOMan has no instance, z is null and no memory is written for that id.
        ZDO z = ZDOMan.instance?.GetZDO(id);
        if (z != null)
          SkaldMemory.Add(z, "place", line);
        // Barks only on entering, once per landed id.
        if (line.StartsWith("I went into") && ZNetScene.instance != null)
          CompanionTalk.Bark(ZNetScene.instance.FindInstance(id), "dungeon");
      }
    } catch (System.Exception e) {
      CompanionsPlugin.Log.LogWarning("[Dungeon] could not record the place: " + e.Message);
    }
  }
}
}
