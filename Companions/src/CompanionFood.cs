using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Companions
{
    /// <summary>What she has eaten: three food slots, kept in her ZDO ("HC_Food0".."HC_Food2": prefab|name|end time).
    /// She eats as a player does: a food from her bag into a free slot for its burn time, never the same food twice.</summary>
    public class CompanionFood : MonoBehaviour
    {
        internal const int MaxFoodSlots = 3;
        private float _next;

        internal sealed class Food
        {
            public string ItemPrefabName = "", ItemName = "";
            public float RemainingTime;
            public bool IsActive { get { return RemainingTime > 0f; } }
        }

        internal Food GetFood(int i)
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            string[] f = (z != null ? z.GetString("HC_Food" + i, "") : "").Split('|');
            var food = new Food();
            double end;
            if (f.Length < 3 || !double.TryParse(f[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out end)) return food;
            food.ItemPrefabName = f[0];
            food.ItemName = f[1];
            food.RemainingTime = Mathf.Max(0f, (float)(end - ZNet.instance.GetTimeSeconds()));
            return food;
        }

        /// <summary>What she counts as food: a consumable that feeds.</summary>
        internal static bool IsFood(ItemDrop.ItemData it)
        {
            return it?.m_shared != null && (it.m_shared.m_food > 0f || it.m_shared.m_foodStamina > 0f) && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        // Once a second, where her body is hers to move: the first food in her bag that no slot holds goes into a free slot.
        private void Update()
        {
            ZNetView nv = GetComponent<ZNetView>();
            Inventory inv = GetComponent<Humanoid>()?.GetInventory();
            if (Time.time < _next || nv == null || nv.GetZDO() == null || !nv.IsOwner() || inv == null) return;
            _next = Time.time + 1f;
            var eaten = new List<string>();
            int free = -1;
            for (int i = 0; i < MaxFoodSlots; i++)
            {
                Food f = GetFood(i);
                if (f.IsActive) eaten.Add(f.ItemName);
                else if (free < 0) free = i;
            }
            if (free < 0) return;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (!IsFood(it) || eaten.Contains(it.m_shared.m_name)) continue;
                double end = ZNet.instance.GetTimeSeconds() + it.m_shared.m_foodBurnTime;
                nv.GetZDO().Set("HC_Food" + free, (it.m_dropPrefab != null ? it.m_dropPrefab.name : "") + "|" + it.m_shared.m_name + "|" + end.ToString(CultureInfo.InvariantCulture));
                inv.RemoveItem(it, 1);
                CompanionsPlugin.Log.LogInfo("[Food] " + SkaldSight.Name(GetComponent<CompanionSetup>()) + " eats " + it.m_shared.m_name);
                return;
            }
        }
    }
}
