/*
 * Harmony patches let boss stones ignore ward access while they are used or hovered, and stop the
 * local player from placing a ward whose area reaches one. The Interact and GetHoverText patches
 * raise a per-thread counter in their prefixes and lower it in their finalizers, and the
 * CheckAccess prefix grants access whenever that counter is positive. For placement, a cached list
 * of boss stone positions feeds GhostCoversStone, which both the ghost postfix (marking the ghost
 * invalid) and the TryPlacePiece prefix (refusing with a message) call. Awake sets Log and then
 * applies every patch; OnDestroy removes them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Rensatec.Obleno.AltarGuard
{
    // Boss stones ignore ward protection while they are used or hovered, and no new ward
    // may be placed so that its area covers a boss stone.
    [BepInPlugin("rensatec.obleno.altarguard", "ZentaZa", "0.1.0")]
    public class AltarGuardPlugin : BaseUnityPlugin
    {
        internal const string Version = "0.1.0";
        /// <summary>
        /// Added to the ward radius before the coverage test, so a ward whose edge stops just short
        /// of a stone is still refused.
        /// </summary>
        internal const float Margin = 2.0f;
        internal static ManualLogSource Log;
        private Harmony harmony;
        void Awake()
        {
            // Assigned before patching so any patch that calls ErrOnce already has a logger.
            Log = Logger;
            harmony = new Harmony("rensatec.obleno.altarguard");
            // Finds every [HarmonyPatch] class in this assembly; each names its target through
            // TargetMethod.
            harmony.PatchAll(typeof(AltarGuardPlugin).Assembly);
            Log.LogInfo("ZentaZa " + Version + " loaded - boss stones ignore wards; no new ward may cover a boss stone.");
        }
        void OnDestroy()
        {
            // Errors while unpatching are swallowed so shutdown is not interrupted.
            try { if (harmony != null) harmony.UnpatchSelf(); } catch {}
        }
        internal static void ErrOnce(string what, Exception e)
        {
            // HashSet.Add returns false for a key already seen, so each key logs only its first
            // error, even if later messages differ.
            if (errs.Add(what) && Log != null) Log.LogError("ZentaZa " + what + ": " + e.Message);
        }
        static readonly HashSet<string> errs = new HashSet<string>();
        /// <summary>
        /// Each thread has its own counter starting at zero; counting rather than a flag lets
        /// nested boss stone calls each add and remove one.
        /// </summary>
        [ThreadStatic]
        internal static int bypass;                 // > 0 while a boss stone is being used
        internal static bool loggedBypass;
        /// <summary>
        /// Resolved once by reflection; if the field is missing it is null and GhostCoversStone
        /// always returns false.
        /// </summary>
        static readonly System.Reflection.FieldInfo F_Ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        internal static bool IsBossStone(ItemStand s)
        {
            return s != null && s.m_guardianPower != null;
        }
        // Positions of the boss stones in the scene, refreshed at most every 5 seconds.
        static readonly List<Vector3> stones = new List<Vector3>();
        /// <summary>
        /// Starting at -99 forces a scan on the first call. Example: scanned at 12.0, a call at
        /// 16.9 gets the cached list, one at 17.0 rescans.
        /// </summary>
        static float stonesAt = -99f;
        internal static List<Vector3> Stones()
        {
            if (Time.time - stonesAt < 5f) return stones;
            stonesAt = Time.time;
            // Callers receive this same list instance, so a failed scan leaves them only the
            // stones found before the exception.
            stones.Clear();
            try
            {
                ItemStand[] all = UnityEngine.Object.FindObjectsOfType<ItemStand>();
                for (int i = 0; i < all.Length; i++)
                    if (IsBossStone(all[i])) stones.Add(all[i].transform.position);
            }
            catch (Exception e) { ErrOnce("stones", e); }
            return stones;
        }
        // True when the placement ghost is a ward whose radius (plus margin) covers a boss
        // stone, measured horizontally (x,z).
        internal static bool GhostCoversStone(Player p)
        {
            if (p == null || F_Ghost == null) return false;
            GameObject ghost = F_Ghost.GetValue(p) as GameObject;
            if (ghost == null || !ghost.activeInHierarchy) return false;
            Piece selected = null;
            // Errors reading the selection are ignored and the ghost's own PrivateArea is tried
            // instead.
            try { selected = p.GetSelectedPiece(); } catch {}
            PrivateArea ward = selected != null ? selected.GetComponent<PrivateArea>() : null;
            if (ward == null) ward = ghost.GetComponent<PrivateArea>();
            if (ward == null) return false;
            Vector3 gp = ghost.transform.position;
            float limit = ward.m_radius + AltarGuardPlugin.Margin;
            List<Vector3> stone = Stones();
            for (int i = 0; i < stone.Count; i++)
            {
                float dx = stone[i].x - gp.x, dz = stone[i].z - gp.z;
                // Squared distances avoid a square root. Example: radius 10 gives limit 12,
                // squared 144; a stone at dx 9, dz 7 gives 130 and is covered, at dx 9, dz 8 gives
                // 145 and is not.
                if (dx * dx + dz * dz <= limit * limit) return true;
            }
            return false;
        }
    }

    [HarmonyPatch]
    internal static class P_StoneInteract
    {
        static MethodBase TargetMethod() { return AccessTools.DeclaredMethod(typeof(ItemStand), "Interact"); }
        static void Prefix(ItemStand __instance, out bool __state)
        {
            // __state tells the finalizer whether this call raised the counter.
            __state = AltarGuardPlugin.IsBossStone(__instance);
            if (__state) AltarGuardPlugin.bypass++;
        }
        /// <summary>
        /// A finalizer runs even if Interact throws, so the counter always comes back down; the
        /// exception is passed on unchanged.
        /// </summary>
        static Exception Finalizer(bool __state, Exception __exception)
        {
            // The greater-than-zero test keeps the counter from going negative.
            if (__state && AltarGuardPlugin.bypass > 0) AltarGuardPlugin.bypass--;
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class P_StoneHover
    {
        static MethodBase TargetMethod() { return AccessTools.DeclaredMethod(typeof(ItemStand), "GetHoverText"); }
        static void Prefix(ItemStand __instance, out bool __state)
        {
            __state = AltarGuardPlugin.IsBossStone(__instance);
            if (__state) AltarGuardPlugin.bypass++;
        }
        /// <summary>
        /// Same pairing as the Interact patch, so the hover text is built with ward checks lifted
        /// too.
        /// </summary>
        static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state && AltarGuardPlugin.bypass > 0) AltarGuardPlugin.bypass--;
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class P_CheckAccess
    {
        static MethodBase TargetMethod() { return AccessTools.DeclaredMethod(typeof(PrivateArea), "CheckAccess"); }
        static bool Prefix(ref bool __result)
        {
            if (AltarGuardPlugin.bypass <= 0) return true;
            // Returning false skips the original check, and __result true reports access as
            // granted.
            __result = true;
            if (!AltarGuardPlugin.loggedBypass)
            {
                AltarGuardPlugin.loggedBypass = true;
                try { AltarGuardPlugin.Log.LogInfo("ZentaZa: a boss stone was used - ward check skipped (first time this session)."); }
                catch {}
            }
            return false;
        }
    }

    // Keep the ghost invalid while it covers a boss stone, so the player
    // SEES that the build cannot go there.
    [HarmonyPatch]
    internal static class P_Ghost
    {
        static readonly System.Reflection.FieldInfo F_Status = AccessTools.Field(typeof(Player), "m_placementStatus");
        static readonly System.Reflection.MethodInfo M_Valid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        static object invalid;
        static MethodBase TargetMethod() { return AccessTools.DeclaredMethod(typeof(Player), "UpdatePlacementGhost"); }
        static void Postfix(Player __instance)
        {
            try
            {
                // Only the local player's ghost is changed.
                if (__instance != Player.m_localPlayer || F_Status == null) return;
                // Only act while vanilla considers the placement valid.
                int cur = Convert.ToInt32(F_Status.GetValue(__instance));
                // A nonzero status already blocks placement and keeps its own reason.
                if (cur != 0) return;
                if (!AltarGuardPlugin.GhostCoversStone(__instance)) return;
                // The enum value is looked up by name once and cached.
                if (invalid == null) invalid = Enum.Parse(F_Status.FieldType, "Invalid");
                F_Status.SetValue(__instance, invalid);
                // Calls the game's own method with false so the ghost looks invalid as well as
                // being marked so.
                if (M_Valid != null) M_Valid.Invoke(__instance, new object[] { false });
            }
            catch (Exception e) { AltarGuardPlugin.ErrOnce("placement ghost", e); }
        }
    }

    // Refuse placing a ward that would cover a boss stone.
    [HarmonyPatch]
    internal static class P_Place
    {
        static MethodBase TargetMethod() { return AccessTools.DeclaredMethod(typeof(Player), "TryPlacePiece"); }
        static bool Prefix(Player __instance, ref bool __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer || !AltarGuardPlugin.GhostCoversStone(__instance)) return true;
                __instance.Message(MessageHud.MessageType.Center, "Too close to the boss stones -\nwards can't cover them on Obleno.", 0, null);
                __result = false;
                // Skips TryPlacePiece and reports the placement as failed.
                return false;
            }
            catch (Exception e) { AltarGuardPlugin.ErrOnce("place", e); return true; }
        }
    }
}
