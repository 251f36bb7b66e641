// Stand-in for Valheim's Piece: its build cost (Requirement), its place effect and its creator with the platform id.
using System;

public partial class Piece
{
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID) { SetCreator(uid); }
}
