using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static Rensatec.LanmeNex.CompanionsPlugin;

namespace Rensatec.LanmeNex
{
    // -------------------------------------------------------------
    // Targeting: pets leave real players alone and follow their mode
    // (aggressive, defensive, passive) against everything else.
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    internal static class P_IsEnemy
    {
        // This postfix only ever turns an enemy result into false. It never makes two characters
        // hostile that the game did not already treat as enemies.
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (!__result || a == null || b == null) return;
            try
            {
                bool ap = IsPet(a, out ZDO az);
                bool bp = IsPet(b, out ZDO bz);

                // Two friendly-tamed animals never fight each other, even on wild-cult servers.
                if (!ap && !bp)
                {
                    if (IsFriendlyTame(a) && IsFriendlyTame(b)) __result = false;
                    return;
                }

                // A downed pet neither attacks nor gets attacked, on either side of the pair.
                if ((ap && IsDown(az)) || (bp && IsDown(bz))) { __result = false; return; }

                // Bosses and pets leave each other alone.
                if (bp && a.IsBoss()) { __result = false; return; }
                if (ap && b.IsBoss()) { __result = false; return; }

                // Friendly-tamed animals never fight each other.
                if (IsFriendlyTame(a) && IsFriendlyTame(b)) { __result = false; return; }
                // From here on a is a pet. When only b is a pet, the game's result stands after
                // the boss and tame checks.
                if (!ap) return; // NPC hitting a player or a wild creature: normal

                if (b.IsPlayer()) { __result = false; return; } // real people are left alone
                // Mode values: 0 (the default) is aggressive, 1 is defensive, 2 is passive.
                int mode = az.GetInt("mhc_mode", 0);

                // A pet with no mhc_follow value keeps the game's result whatever its mode is.
                if (az.GetLong("mhc_follow", 0L) == 0L) return;

                // Passive pets never pick a fight.
                if (mode == ModePassive) { __result = false; return; }

                if (mode == ModeDefend)
                {
                    // Defensive: only engage creatures that are going after a player or a friendly tame.
                    BaseAI baseAI = b.GetBaseAI();
                    Character tgt = baseAI != null ? baseAI.GetTargetCreature() : null;
                    // Defensive pets engage only when b is already targeting a player or a
                    // friendly tame.
                    bool defend = tgt != null && (tgt.IsPlayer() || IsFriendlyTame(tgt));
                    if (!defend) __result = false;
                    return;
                }
                // aggressive: vanilla behaviour
            }
            catch { }
        }
    }

    // -------------------------------------------------------------
    // Structure protection: pets never damage building pieces or destructibles.
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class P_WearNTear_Damage
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original Damage, so a hit from a pet
        /// leaves the piece untouched.
        /// </summary>
        private static bool Prefix(HitData hit) { return !P_Guard.FromPet(hit); }
    }

    [HarmonyPatch(typeof(Destructible), "Damage")]
    internal static class P_Destructible_Damage
    {
        private static bool Prefix(HitData hit) { return !P_Guard.FromPet(hit); }
    }

    internal static class P_Guard
    {
        internal static bool FromPet(HitData hit)
        {
            try
            {
                Character att = hit != null ? hit.GetAttacker() : null;
                // Any exception counts as not from a pet, so the damage goes through as normal.
                return att != null && IsPet(att, out _);
            }
            catch { return false; }
        }
    }

    // -------------------------------------------------------------
    // Pet levels: +1% damage per level above 1.
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class P_PetDamageBoost
    {
        private static void Prefix(HitData hit)
        {
            try
            {
                if (hit == null) return;
                Character att = hit.GetAttacker();
                if (att == null || !IsPet(att, out ZDO zdo)) return;
                // The boost is applied before the game processes the hit. Example: level 11 gives
                // 1 + 0.01 * 10 = 1.10, which is 10% more of every damage type.
                int lv = PetLevels.LevelOf(zdo.GetFloat("mhc_xp", 0f));
                if (lv > 1) hit.m_damage.Modify(1f + 0.01f * (lv - 1));
            }
            catch { }
        }
    }

    // -------------------------------------------------------------
    // Recall: teleport your pets with you to your new position.
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class P_Player_TeleportTo
    {
        private static void Postfix(Player __instance, bool __result)
        {
            try
            {
                // Only a teleport by this client's own player that actually started triggers a
                // recall.
                if (__result && __instance == Player.m_localPlayer)
                    CompanionsPlugin.Instance.StartCoroutine(Recall.After(__instance, 2f));
            }
            catch { }
        }
    }

    // Spawning (log-in, respawn after death) drops you somewhere else too.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class P_Player_OnSpawned
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance == Player.m_localPlayer)
                    CompanionsPlugin.Instance.StartCoroutine(Recall.After(__instance, 4f));
            }
            catch { }
        }
    }

    internal static class Recall
    {
        // Wait for the player to settle before snapping the herd in - the ground
        // is not loaded and the destination not final otherwise.
        internal static IEnumerator After(Player p, float wait)
        {
            float t = 0f;
            // The loop waits at least the given time and keeps waiting while the teleport is still
            // running. It counts 0.25 per tick, so a 2-second wait takes at least 8 ticks.
            while (p != null && (p.IsTeleporting() || t < wait))
            { t += 0.25f; yield return new WaitForSeconds(0.25f); }
            // If the player object was destroyed during the wait, the recall is dropped.
            if (p == null) yield break;
            long pid = p.GetPlayerID();
            foreach (Character c in MyPets(true, 0f))
            {
                PetBrain brain = c.GetComponent<PetBrain>();
                ZNetView nv = c.GetComponent<ZNetView>();
                if (brain == null || nv == null) continue;
                // Pets already within 15 m of the player stay where they are.
                if (Vector3.Distance(c.transform.position, p.transform.position) < 15f) continue;
                // This client takes ownership so that its move of the pet is the one written to
                // the network object.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                brain.TeleportBehind(p);
            }
            try
            {
                // A host calls the server handler directly with sender 0; a client routes the same
                // request to the server peer.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    Server.RPC_Recall(0L, pid, p.transform.position);
                else if (ZRoutedRpc.instance != null && ZNet.instance != null && ZNet.instance.GetServerPeer() != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, "mhc_recall", pid, p.transform.position);
            }
            catch { }
        }
    }

    // When a tamed creature of kind 1 procreates, unowned tamed creatures of
    // kind 2 right next to it are marked as released.
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class P_Procreate
    {
        private static void Postfix(Procreation __instance)
        {
            try
            {
                Character parent = __instance.GetComponent<Character>();
                if (parent == null || !parent.IsTamed() || SpeciesKind(parent.gameObject) != 1) return;

                foreach (Character young in Character.GetAllCharacters())
                {
                    if (young == parent || !young.IsTamed() || SpeciesKind(young.gameObject) != 2) continue;
                    if (Vector3.Distance(young.transform.position, parent.transform.position) > 4f) continue;
                    ZNetView hv = young.GetComponent<ZNetView>();
                    // Only the client that owns a ZDO writes to it.
                    if (hv == null || !hv.IsValid() || !hv.IsOwner()) continue;
                    ZDO hz = hv.GetZDO();
                    // Creatures that are already owned or already released are skipped, so each
                    // one is reported once.
                    if (hz.GetLong("mhc_owner", 0L) == 0L && !hz.GetBool("mhc_released", false))
                    {
                        hz.Set("mhc_released", true);
                        Server.Report(hz);
                    }
                }
            }
            catch (Exception e) { Server.ErrOnce("Procreate", e); }
        }

        internal static void CopyOwner(ZDO from, ZDO to)
        {
            to.Set("mhc_owner", from.GetLong("mhc_owner", 0L));
            to.Set("mhc_ownername", from.GetString("mhc_ownername", ""));
            // The home is copied only when the source has one. Otherwise the target keeps its own
            // home values.
            if (from.GetBool("mhc_hashome", false))
            {
                to.Set("mhc_home", from.GetVec3("mhc_home", Vector3.zero));
                to.Set("mhc_hashome", true);
            }
            Server.Report(to);
        }
    }

    // When a creature grows up, the grown creature takes over the pet owner of
    // the young one; a tamed young one of kind 2 without an owner leaves the
    // grown creature marked as released.
    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    internal static class P_GrowUpdate
    {
        /// <summary>
        /// __state passes data from the prefix to the postfix. It holds the young one's ZDO for a
        /// pet, the string "released" for an unowned tamed kind-2 young, and null otherwise.
        /// </summary>
        private static void Prefix(Growup __instance, out object __state)
        {
            __state = null;
            try
            {
                Character c = __instance.GetComponent<Character>();
                if (IsPet(c, out ZDO zdo)) { __state = zdo; return; }
                if (c != null && c.IsTamed() && SpeciesKind(c.gameObject) == 2)
                    __state = "released";
            }
            catch { }
        }

        private static void Postfix(Growup __instance, object __state)
        {
            // Only when the young one really grew up: the original then gave up its ZDO.
            if (__state == null || __instance == null || __instance.GetComponent<ZNetView>().IsValid()) return;
            try
            {
                Vector3 pos = __instance.transform.position;
                foreach (Character p in Character.GetAllCharacters())
                {
                    if (!p.IsTamed() || SpeciesKind(p.gameObject) != 1) continue;
                    // The grown creature is found by position: a tamed kind-1 creature within 2 m
                    // that this client owns.
                    if (Vector3.Distance(p.transform.position, pos) > 2f) continue;
                    ZNetView pv = p.GetComponent<ZNetView>();
                    if (pv == null || !pv.IsValid() || !pv.IsOwner()) continue;
                    ZDO pz = pv.GetZDO();
                    // An owner that is already set is never overwritten.
                    if (pz.GetLong("mhc_owner", 0L) != 0L) continue;
                    if (__state is ZDO src) P_Procreate.CopyOwner(src, pz);
                    else if (!pz.GetBool("mhc_released", false)) { pz.Set("mhc_released", true); Server.Report(pz); }
                }
            }
            catch (Exception e) { Server.ErrOnce("GrowUpdate", e); }
        }
    }
}
