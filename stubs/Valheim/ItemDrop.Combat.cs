// Stand-in for Valheim's ItemDrop: an item's damage, its worn status effect and its secondary attack.
public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public StatusEffect m_equipStatusEffect;
        }

        public HitData.DamageTypes GetDamage() { return m_shared.m_damages; }
        public bool HaveSecondaryAttack() { return m_shared.m_secondaryAttack != null && m_shared.m_secondaryAttack.m_attackType != Attack.AttackType.None; }
    }
}
