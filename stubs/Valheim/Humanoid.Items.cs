// Stand-in for Valheim's Humanoid gear lists: the items a creature spawns with.
using UnityEngine;

public partial class Humanoid
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    [System.Serializable]
    public partial class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
}
