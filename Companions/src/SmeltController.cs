using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>Smelting at her home's smelters (mode 6): she fills the nearest smelter with the ore and fuel from her bag,
    /// and carries the metal it puts out. The job itself runs in Update; it is gated by SkaldDirectorGate while she must
    /// leave the water.</summary>
    public class SmeltController : MonoBehaviour
    {
        // The smelter's own counts are private, as the cooking station's are (SkaldStationCook).
        private static readonly System.Reflection.MethodInfo _queue = AccessTools.Method(typeof(Smelter), "GetQueueSize");
        private static readonly System.Reflection.MethodInfo _fuel = AccessTools.Method(typeof(Smelter), "GetFuel");

        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }

        private Smelter _smelter;
        private float _nextScan;

        // A companion loaded into the world goes on with the job she had.
        private void Start() { NotifyActionModeChanged(); }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 6;
        }

        private static bool Makes(Smelter s, ItemDrop d)
        {
            foreach (var c in s.m_conversion) if (c.m_to != null && c.m_to.gameObject.name == Utils.GetPrefabName(d.gameObject)) return true;
            return false;
        }

        /// <summary>An ore in her bag that this smelter takes, and the name of its prefab (null when she has none).</summary>
        private static string Ore(Smelter s, Inventory inv, out ItemDrop.ItemData ore)
        {
            foreach (var it in inv.GetAllItems())
                foreach (var c in s.m_conversion)
                    if (c.m_from != null && it.m_shared.m_name == c.m_from.m_itemData.m_shared.m_name) { ore = it; return c.m_from.gameObject.name; }
            ore = null;
            return null;
        }

        private void Update()
        {
            ZDO z = IsActive ? SkaldWork.Mine(this) : null;
            if (z == null) return;
            var h = GetComponent<Humanoid>();
            if (_smelter == null)
            {
                if (Time.time < _nextScan) return;
                _nextScan = Time.time + 3f;
                _smelter = SkaldWork.Nearest<Smelter>(GetComponent<CompanionSetup>(), s => true);
                return;
            }
            if (!SkaldWork.Walk(GetComponent<CompanionAI>(), Time.deltaTime, _smelter.transform.position) || Time.time < _nextScan) return;
            _nextScan = Time.time + 1f;
            Inventory inv = h.GetInventory();
            ZNetView nv = _smelter.GetComponent<ZNetView>();
            int ore = 0, fuel = 0;
            for (string name; (int)_queue.Invoke(_smelter, null) + ore < _smelter.m_maxOre && (name = Ore(_smelter, inv, out ItemDrop.ItemData it)) != null; ore++)
            {
                inv.RemoveItem(it, 1);
                nv.InvokeRPC("RPC_AddOre", name);
            }
            string coal = _smelter.m_fuelItem != null ? _smelter.m_fuelItem.m_itemData.m_shared.m_name : null;
            for (; coal != null && (float)_fuel.Invoke(_smelter, null) + fuel < _smelter.m_maxFuel - 1 && inv.CountItems(coal) > 0; fuel++)
            {
                inv.RemoveItem(coal, 1);
                nv.InvokeRPC("RPC_AddFuel");
            }
            int got = SkaldWork.Collect(h, _smelter.transform.position, d => Makes(_smelter, d));
            if (ore + fuel + got > 0) SkaldWork.Log(this, "Smelt", "put in " + ore + " ore and " + fuel + " fuel, carried " + got + " metal");
        }
    }
}
