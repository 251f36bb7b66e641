// Stand-in for Valheim's ItemData food, consumable and weapon fields, and its icon.
using UnityEngine;

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_food;
            public float m_foodStamina;
            public float m_foodRegen;
            public float m_foodBurnTime;
            public StatusEffect m_consumeStatusEffect;
            public HitData.DamageTypes m_damages;
            public Sprite[] m_icons = new Sprite[0];
        }
        public Sprite GetIcon() { return m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null; }
    }
}
