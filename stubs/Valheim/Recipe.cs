// Stand-in for Valheim's crafting: Recipe (what an item costs, at which station) and the crafting stations, which a player
// near one comes to know.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB
{
    public List<Recipe> m_recipes = new List<Recipe>();

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (var r in m_recipes) if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_discoverRange = 4f;
    public int m_level = 1;
    public int GetLevel(bool checkExtensions = true) { return m_level; }

    // The local player near it comes to know it.
    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != null && Vector3.Distance(p.transform.position, transform.position) < m_discoverRange) p.AddKnownStation(this);
    }
}
