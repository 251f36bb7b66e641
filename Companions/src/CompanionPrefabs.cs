using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The companion bodies HC_* (SkaldRecall.Prefabs) are the mod's own: built once under a hidden,
    /// inactive holder and added to ZNetScene whenever one wakes, so spawning, graves and the network
    /// find them by name.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class CompanionPrefabs
    {
        private static GameObject _holder;
        private static readonly List<GameObject> _prefabs = new List<GameObject>();

        private static readonly Type[] Parts =
        {
            // CompanionInteract before Container: E on her is hers (bag or wheel), not the bag's own.
            typeof(ZNetView), typeof(CompanionInteract), typeof(Humanoid), typeof(Container), typeof(CompanionSetup), typeof(CompanionAI),
            typeof(CompanionStamina), typeof(CompanionSkills), typeof(CompanionFood), typeof(CompanionRestedBuff),
            typeof(CompanionRest), typeof(CompanionCombatAI), typeof(CompanionTalk),
            typeof(HarvestController), typeof(HuntController), typeof(SmeltController), typeof(FarmController),
            typeof(FishController), typeof(CookController), typeof(HomesteadController), typeof(RepairController),
            typeof(ZSyncTransform), typeof(ZSyncAnimation),
        };

        [HarmonyPostfix]
        private static void Postfix(ZNetScene __instance)
        {
            Build();
            foreach (GameObject go in _prefabs)
                if (!__instance.m_prefabs.Contains(go)) __instance.m_prefabs.Add(go);
        }

        private static void Build()
        {
            if (_holder != null) return;
            _holder = new GameObject("HC_Prefabs");
            // Inactive, so the bodies under it never wake; their copies do.
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            _prefabs.Clear();
            foreach (string name in SkaldRecall.Prefabs)
            {
                var go = new GameObject(name);
                go.transform.SetParent(_holder.transform, false);
                foreach (Type t in Parts) go.AddComponent(t);
                go.GetComponent<ZNetView>().m_persistent = true;
                Humanoid h = go.GetComponent<Humanoid>();
                h.m_name = name == "HC_Companion" ? "Companion" : "Dverger";
                h.m_health = 200f;
                h.m_faction = Character.Faction.Players;   // she fights on her owner's side
                go.GetComponent<Container>().m_name = "Companion";
                _prefabs.Add(go);
            }
            CompanionsPlugin.Log.LogInfo("[Prefabs] companion bodies: " + string.Join(", ", SkaldRecall.Prefabs));
        }
    }
}
