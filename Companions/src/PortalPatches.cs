using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>The owner's teleport: his following companion comes along (by the recall's rules) and the crossing is
    /// remembered. Moves a companion to a point as a portal or a call does: her body and her ZDO at once.</summary>
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class PortalPatches
    {
        private static void Postfix(Player __instance, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || CompanionsPlugin.Instance == null) return;
            SkaldDungeon.LastOwnerTeleport = Time.time;
            CompanionsPlugin.Instance.StartCoroutine(AfterTeleport(__instance));
        }

        private static IEnumerator AfterTeleport(Player p)
        {
            while (p != null && p.IsTeleporting()) yield return new WaitForSeconds(0.25f);
            if (p == null) yield break;
            SkaldDungeon.LandedAt = Time.time;
            SkaldRecall.AfterLoadScreen(p, "teleport", true);
            // She crossed with him if she follows him and now stands beside him.
            CompanionSetup her = SkaldCall.LoadedOwn(p);
            ZDO z = her != null ? her.GetComponent<ZNetView>().GetZDO() : null;
            if (z != null && SkaldRecall.Following(z) && Vector3.Distance(her.transform.position, p.transform.position) < 15f)
                SkaldDungeon.OnLanded(p.transform.position, new List<ZDOID> { z.m_uid });
        }

        internal static void WarpCompanion(ZDOID id, Vector3 to)
        {
            // She lands a little beside the caller, so the two do not stand in each other.
            Vector3 at = to + new Vector3(1.5f, 0.5f, 1.5f);
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (go != null)
            {
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null && !nv.IsOwner()) nv.ClaimOwnership();
                go.transform.position = at;
                go.GetComponent<CompanionAI>()?.CancelMoveTarget();
            }
            if (z != null) z.SetPosition(at);
            CompanionsPlugin.Log.LogInfo("[Warp] companion " + id + " -> " + at.ToString("F0"));
        }
    }
}
