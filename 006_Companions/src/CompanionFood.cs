using UnityEngine;

namespace Companions
{
    /// <summary>What she has eaten: three food slots, kept in her ZDO ("HC_Food0".."HC_Food2": prefab|name|end time).</summary>
    public class CompanionFood : MonoBehaviour
    {
        internal const int MaxFoodSlots = 3;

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
    }
}
