// Stand-in for Valheim's ItemDrop with ItemData and SharedData: an item's shared definition, its stack and its attack.
using System;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, AttachAtgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new System.Collections.Generic.Dictionary<string, string>(m_customData);
            return c;
        }

        /// <summary>The bow's draw drain per second, less the 0.33 share that Bows skill removes at 100.</summary>
        public float GetDrawStaminaDrain()
        {
            if (m_shared.m_attack.m_drawStaminaDrain <= 0f) return 0f;
            var p = Player.m_localPlayer;
            float skill = p != null ? p.GetSkillFactor(m_shared.m_skillType) : 0f;
            return m_shared.m_attack.m_drawStaminaDrain * (1f - 0.33f * skill);
        }

        public bool IsWeapon()
        {
            return m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.TwoHandedWeapon
                || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Torch;
        }
    }
}

[Serializable]
public partial class Attack
{
    public float m_attackStamina = 10f;
    public float m_drawDurationMin = 1f;
    public float m_drawStaminaDrain;
}
