/*
 * Setup runs once, on the first Tick. It looks up a ContainerFinder type by name, checks for a
 * FindContainersInRange(Vector3, float) method that returns List<Container>, and attaches Postfix
 * to it with Harmony. Status records the outcome as readable text, and Active is set only when the
 * patch was applied. From then on, each result of the patched search loses, in place, every
 * container that has a CompanionSetup component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// QuickStack compatibility. Detected by type name. Companion bags are removed
    /// from the containers its area quick stack and restock search returns.
    /// </summary>
    internal static class SkaldQuickStackCompat
    {
        private static bool _tried;
        internal static bool Active;
        private static int _removed;
        private static float _nextLog;
        internal static string Status = "not checked yet";

        internal static void Tick()
        {
            // _tried is set before the attempt, so a missing type or a thrown exception is not
            // retried on later ticks.
            if (_tried) return;
            _tried = true;
            try
            {
                Type finder = AccessTools.TypeByName("QuickStackStore.ContainerFinder");
                if (finder == null)
                {
                    Status = "QuickStack not installed - nothing to do";
                    CompanionsPlugin.Log.LogInfo("[Compat] " + Status);
                    return;
                }
                MethodInfo search = AccessTools.Method(finder, "FindContainersInRange", new Type[] { typeof(Vector3), typeof(float) }, null);
                // The return type is checked because Postfix edits the result as a
                // List<Container>. Without it, the patch is skipped and Status says the bags are
                // unprotected.
                if (search == null || search.ReturnType != typeof(List<Container>))
                {
                    Status = "QuickStack found but its container search changed - companion bags are NOT protected from area stack/restock";
                    CompanionsPlugin.Log.LogError("Anomaly Detected - [Compat] " + Status + " (QuickStackStore.ContainerFinder.FindContainersInRange(Vector3, float) not found)");
                    return;
                }
                new Harmony("rensatec.obleno.skald.quickstackcompat").Patch(search, postfix: new HarmonyMethod(typeof(SkaldQuickStackCompat), "Postfix"));
                Active = true;
                Status = "QuickStack found - companion bags are left out of its area quick stack (P) and restock (L)";
                CompanionsPlugin.Log.LogInfo("[Compat] " + Status);
            }
            catch (Exception ex)
            {
                Status = "QuickStack patch failed: " + ex.Message;
                CompanionsPlugin.Log.LogError("Anomaly Detected - [Compat] " + Status);
            }
        }

        /// <summary>
        /// Harmony hands over the patched method's return value as __result. Removing items from
        /// this same list changes what the caller receives.
        /// </summary>
        private static void Postfix(List<Container> __result)
        {
            try
            {
                if (__result == null || __result.Count == 0) return;
                // RemoveAll returns the number removed, so left counts the bags left out, not the
                // containers that remain.
                int left = __result.RemoveAll(c => c != null && c.GetComponent<CompanionSetup>() != null);
                if (left > 0)
                {
                    _removed += left;
                    // _removed keeps adding up between log lines. The log shows the latest removal
                    // and the running total, at most once every 60 seconds.
                    if (Time.time >= _nextLog)
                    {
                        _nextLog = Time.time + 60f;
                        CompanionsPlugin.Log.LogInfo(string.Format("[Compat] QuickStack area search: left out {0} companion bag(s) ({1} so far)", left, _removed));
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
