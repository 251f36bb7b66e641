// Stand-in for Hunter Legacy (another mod): its offhand attack with the left-hand item, started by its own key or directly.
using System.Collections.Generic;
using UnityEngine;

namespace Hunter_Legacy
{
    public static class OffhandAttack
    {
        /// <summary>Its "Offhand Attack Secondary Key" action, which it reads through ZInput.</summary>
        public static string SecondaryKey = "DO_OffhandAttackSecondary";
        /// <summary>The offhand weapons (prefab names) it attacks with.</summary>
        public static readonly HashSet<string> Whitelist = new HashSet<string> { "WristCrossbow" };

        /// <summary>Polls its key each frame, as the mod does.</summary>
        internal static void Update(Player player)
        {
            if (ZInput.GetButtonDown(SecondaryKey) && player.LeftItem != null && !IsUiBlockingInput())
                TryStartOffhand(player, player.LeftItem, GetPrefabName(player.LeftItem));
        }

        public static string GetPrefabName(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        public static bool IsWhitelisted(string prefabName) { return prefabName != null && Whitelist.Contains(prefabName); }

        public static bool IsUiBlockingInput()
        {
            return InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible() || Console.IsVisible();
        }

        /// <summary>Starts the attack with the offhand item: it costs that attack's stamina.</summary>
        public static bool TryStartOffhand(Player player, ItemDrop.ItemData item, string prefabName)
        {
            if (player == null || item == null || item != player.LeftItem || !IsWhitelisted(prefabName)) return false;
            float stamina = item.m_shared.m_secondaryAttack.m_attackStamina;
            if (!player.HaveStamina(stamina)) return false;
            player.UseStamina(stamina);
            Debug.Log("Hunter Legacy: offhand attack with " + prefabName);
            return true;
        }
    }
}
