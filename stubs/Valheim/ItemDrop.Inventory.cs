// Stand-in for Valheim's ItemDrop.ItemData: the fields that an inventory and its saves keep for each item.
using System.Collections.Generic;

public partial class ItemDrop
{
    public partial class ItemData
    {
        public Vector2i m_gridPos;
        public int m_quality = 1;
        public float m_durability = 100f;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }
}
