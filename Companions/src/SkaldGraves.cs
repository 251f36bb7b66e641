using HarmonyLib;
using UnityEngine;

namespace Companions {
/// <summary>Who is allowed at a companion's grave, and clearing up the ones already made. The tomb box holds her gear once she is dead, so only the owner, visitors the owner allowed, and admins may open it.</summary>
internal static class SkaldGraves {
  /// <summary>
  /// Stable hashes give the same key on every client.
  /// </summary>
  internal static readonly int GraveOwnerHash = StringExtensionMethods.GetStableHashCode("Skald_GraveOwner");
  internal static readonly int GraveOwnerNameHash = StringExtensionMethods.GetStableHashCode("Skald_GraveOwnerName");

  /// <summary>A companion's grave carries her resurrect component or her tombstone id.</summary>
  internal static bool IsCompanionGrave(TombStone t) {
    if (!t)
      return false;
    if (t.GetComponent<CompanionTombstoneResurrect>() != null)
      return true;
    ZDO zdo = t.GetComponent<ZNetView>()?.GetZDO();
    // A tombstone id of 0 means none was set.
    return zdo != null && zdo.GetLong(CompanionSetup.TombstoneIdHash, 0L) != 0L;
  }

  internal static string OwnerOf(TombStone t) {
    // Empty when there is no view, no ZDO, or no recorded owner.
    return t.GetComponent<ZNetView>()?.GetZDO()?.GetString(GraveOwnerHash, "") ?? "";
  }

  internal static void RemoveGrave(TombStone t) {
    ZNetView view = t.GetComponent<ZNetView>();
    if (view == null || !view.IsValid())
      return;
    // Ownership is claimed first, then the object is destroyed through ZNetScene.
    if (!view.IsOwner())
      view.ClaimOwnership();
    ZNetScene.instance?.Destroy(t.gameObject);
  }

  internal static void CleanupNear(Player p) {
    if (p == null)
      return;
    bool admin = ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
    string me = p.GetPlayerID().ToString();
    int removed = 0, keptFull = 0;
    foreach (TombStone t in Object.FindObjectsOfType<TombStone>()) {
      if (!IsCompanionGrave(t))
        continue;
      string o = OwnerOf(t);
      // Kept in scope: own graves, graves with no owner within 64 m, or every grave when admin or
      // host.
      if (o != me && !(o.Length == 0 && Vector3.Distance(t.transform.position, p.transform.position) < 64f) && !admin)
        continue;
      Container box = t.GetComponent<Container>();
      if (box != null && box.GetInventory() != null && box.GetInventory().NrOfItems() > 0) {
        keptFull++; // a grave that still holds her gear is never deleted
        continue;
      }
      RemoveGrave(t);
      removed++;
    }
    string msg = removed + " empty companion grave" + (removed == 1 ? "" : "s") + " removed.";
    if (keptFull > 0)
      msg += "\n" + keptFull + " still hold items - empty them first (hold E on the grave to take all).";
    if (admin)
      msg += "\n(Admin: all companion graves near you were checked.)";
    p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(msg));
    CompanionsPlugin.Log.LogInfo($"[Graves] Cleanup by {p.GetPlayerName()} admin={admin}: removed={removed} keptWithItems={keptFull}");
  }
}

/// <summary>
/// Priority.First runs this prefix before other prefixes. Returning false skips the original
/// Interact and reports failure through __result.
/// </summary>
[HarmonyPatch(typeof(TombStone), "Interact")]
[HarmonyPriority(Priority.First)]
internal static class SkaldGraveLockPatch {
  private static bool Prefix(TombStone __instance, Humanoid character, ref bool __result) {
    if (!SkaldGraves.IsCompanionGrave(__instance))
      return true;
    Player p = character as Player;
    // Interactions by anything other than a player are not blocked.
    if (p == null)
      return true;
    string owner = SkaldGraves.OwnerOf(__instance);
    // A grave with no recorded owner, or one owned by this player, opens normally.
    if (owner.Length == 0 || owner == p.GetPlayerID().ToString())
      return true;
    if ((SkaldPerms.ForGrave(__instance.GetComponent<ZNetView>()?.GetZDO(), p) & SkaldPerm.Grave) != 0) {
      // The owner allowed this visitor.
      CompanionsPlugin.Log.LogInfo("[Perms] " + p.GetPlayerName() + " allowed: grave");
      return true;
    }
    if (ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost())
      return true;
    // The owner's name, as recorded on the grave.
    string ownerName = __instance.GetComponent<ZNetView>()?.GetZDO()?.GetString(SkaldGraves.GraveOwnerNameHash, "") ?? "";
    p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap("This grave belongs to " + (ownerName.Length > 0 ? ownerName : "another player") + "'s companion."));
    __result = false;
    return false;
  }
}
}
