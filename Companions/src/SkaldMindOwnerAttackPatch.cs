using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Records when the owner started swinging / shooting, so the brain treats it as combat.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class SkaldMindOwnerAttackPatch
    {
        private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Only an attack that actually started for the local player counts; a refused start or
            // another humanoid leaves both values as they were.
            if (__result && __instance == Player.m_localPlayer)
            {
                SkaldMind.OwnerAttackAt = Time.time;
                SkaldMind.OwnerAttackSpecial = secondaryAttack;
            }
        }
    }
}
