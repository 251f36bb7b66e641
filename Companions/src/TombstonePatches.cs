/*
 * Harmony patches that give companion graves their own behavior on top of vanilla TombStone and
 * Container. A grave counts as a companion grave by data in its ZDO: a respawn owner string gets
 * CompanionTombstoneResurrect re-attached on Awake, and a stored width and height restore the
 * inventory size. Once that component is present, hover text and interaction go to it first, and a
 * single press can cancel the recovery of the companion that shares the grave's stored id. For
 * companion graves, vanilla despawn is replaced by a timer that removes the grave a set time after
 * it becomes empty.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    // Attach the resurrect trigger when a companion tombstone initializes.
    [HarmonyPatch(typeof(TombStone), "Awake")]
    public static class TombstoneAwakeResurrectPatch
    {
        /// <summary>
        /// Runs after vanilla Awake; the component is added only when the respawn owner string is
        /// non-empty and none is attached yet, so a repeated Awake does not stack components.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(TombStone __instance)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            if (zdo != null && !string.IsNullOrEmpty(zdo.GetString(CompanionTombstoneResurrect.RespawnOwnerHash, ""))
                && __instance.GetComponent<CompanionTombstoneResurrect>() == null)
            {
                __instance.gameObject.AddComponent<CompanionTombstoneResurrect>();
                CompanionsPlugin.Log.LogDebug("[TombstoneAwake] Re-attached CompanionTombstoneResurrect on zone reload");
            }
        }
    }

    // Restores a companion tombstone's inventory dimensions from the size stored in its ZDO.
    [HarmonyPatch(typeof(Container), "Awake")]
    public static class TombstoneContainerAwakePatch
    {
        /// <summary>
        /// HarmonyAfter orders this postfix after the patch with that id. Unset dimensions read as
        /// 0, and any value of zero or less leaves the inventory untouched.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyAfter("companions.containerawake")]
        static void Postfix(Container __instance)
        {
            if (__instance.GetComponent<TombStone>() == null) return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            if (zdo == null) return;

            int invW = zdo.GetInt(CompanionSetup.TombInvWidthHash, 0);
            int invH = zdo.GetInt(CompanionSetup.TombInvHeightHash, 0);
            if (invW <= 0 || invH <= 0) return;

            Inventory inv = __instance.GetInventory();
            if (inv == null) return;

            int oldW = inv.GetWidth();
            int oldH = inv.GetHeight();
            if (oldW != invW || oldH != invH)
            {
                // The inventory size is written straight into fields through FieldInfos held by
                // ContainerAwakePatch; a null field skips only that dimension.
                if (ContainerAwakePatch._invWidthField != null)
                    ContainerAwakePatch._invWidthField.SetValue(inv, invW);
                if (ContainerAwakePatch._invHeightField != null)
                    ContainerAwakePatch._invHeightField.SetValue(inv, invH);
                CompanionsPlugin.Log.LogDebug($"[TombstoneAwake] Restored companion tombstone inventory dims: {oldW}x{oldH} -> {invW}x{invH}");
            }
        }
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.GetHoverText))]
    public static class TombstoneHoverTextPatch
    {
        /// <summary>
        /// The vanilla text is replaced only when the component returns non-null text, which is
        /// then localized.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(TombStone __instance, ref string __result)
        {
            CompanionTombstoneResurrect companion = __instance.GetComponent<CompanionTombstoneResurrect>();
            if (companion == null) return;
            string custom = companion.GetResurrectHoverText();
            if (custom != null)
                __result = Localization.instance.Localize(custom);
        }
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Interact))]
    public static class TombstoneInteractPatch
    {
        /// <summary>
        /// Returning false skips vanilla Interact, with __result set to true to report the
        /// interaction as handled; every other path returns true and lets vanilla run.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(TombStone __instance, Humanoid character, bool hold, ref bool __result)
        {
            CompanionTombstoneResurrect companion = __instance.GetComponent<CompanionTombstoneResurrect>();
            if (companion == null) return true;

            Player player = character as Player;
            // Humanoids that are not players go straight to vanilla.
            if (player == null) return true;

            if (companion.TryStartResurrect(player, hold))
            {
                __result = true;
                return false;
            }

            // On a single press, the companion tied to this grave stops its tombstone recovery.
            if (!hold)
            {
                ZNetView nview = __instance.GetComponent<ZNetView>();
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                // An id of 0 means the grave stores none; the loop stops at the first companion
                // whose ZDO holds the same id.
                long graveId = zdo != null ? zdo.GetLong(CompanionSetup.TombstoneIdHash, 0L) : 0L;
                if (graveId != 0L)
                    foreach (CompanionSetup companion2 in CompanionSetup.AllCompanions)
                    {
                        ZNetView cnview = companion2.GetComponent<ZNetView>();
                        ZDO czdo = cnview != null ? cnview.GetZDO() : null;
                        if (czdo == null) continue;
                        if (czdo.GetLong(CompanionSetup.TombstoneIdHash, 0L) != graveId) continue;
                        CompanionAI ai = companion2.GetComponent<CompanionAI>();
                        if (ai != null) ai.CancelTombstoneRecovery();
                        break;
                    }
            }
            // After a cancel, vanilla Interact still runs, so the grave opens as usual.
            return true;
        }
    }

    // Companion graves only - a normal tombstone keeps vanilla UpdateDespawn. A companion grave is
    // kept while it holds items or is in use; once empty it is removed after EmptyGraveSeconds.
    [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
    public static class TombstonePreventDespawnPatch
    {
        /// <summary>
        /// SecondsLeft counts down from this value; the message and log text state the same 60
        /// seconds.
        /// </summary>
        internal const float EmptyGraveSeconds = 60f;

        /// <summary>
        /// Maps a Unity instance id to the Time.time when the grave was first seen empty. Entries
        /// live only in memory and are dropped when the grave fills again or is removed.
        /// </summary>
        private static readonly Dictionary<int, float> _emptySince = new Dictionary<int, float>();

        /// <summary>
        /// Example: first seen empty at Time.time 100, asked at 130, returns 30. It returns -1 when
        /// no countdown is running for that grave.
        /// </summary>
        internal static float SecondsLeft(TombStone t)
        {
            if (t != null && _emptySince.TryGetValue(t.GetInstanceID(), out float since))
                return Mathf.Max(0f, EmptyGraveSeconds - (Time.time - since));
            return -1f;
        }

        [HarmonyPrefix]
        static bool Prefix(TombStone __instance)
        {
            if (!SkaldGraves.IsCompanionGrave(__instance)) return true;  // normal tombstone: vanilla

            ZNetView nview = __instance.GetComponent<ZNetView>();
            Container cont = __instance.GetComponent<Container>();
            // Non-owners and graves without a usable container return false, which skips vanilla
            // despawn without touching the timer; only the ZDO owner runs the countdown.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()
                || cont == null || cont.GetInventory() == null) return false;

            int id = __instance.GetInstanceID();
            // Items or an open container clear the timer, so the countdown restarts from zero the
            // next time the grave is empty.
            if (cont.GetInventory().NrOfItems() > 0 || cont.IsInUse())
            {
                _emptySince.Remove(id);
                return false;
            }

            // The first empty tick only starts the timer. The message goes once per countdown, and
            // only to a local player whose ID, as a string, matches the grave owner and who is
            // within 30 units.
            if (!_emptySince.TryGetValue(id, out float since))
            {
                _emptySince[id] = Time.time;
                Player local = Player.m_localPlayer;
                if (local != null
                    && SkaldGraves.OwnerOf(__instance) == local.GetPlayerID().ToString()
                    && Vector3.Distance(local.transform.position, __instance.transform.position) < 30f)
                {
                    local.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap("The grave is empty - it disappears in 60 s."), 0, null, false);
                }
                return false;
            }

            // Example: empty since 100, the grave is removed on the first tick at or after 160;
            // the entry is dropped before RemoveGrave.
            if (Time.time - since >= EmptyGraveSeconds)
            {
                _emptySince.Remove(id);
                CompanionsPlugin.Log.LogInfo("[Graves] Empty companion grave removed after 60 s");
                SkaldGraves.RemoveGrave(__instance);
            }
            return false;
        }
    }
}
