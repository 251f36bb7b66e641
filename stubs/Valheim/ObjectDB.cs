// Stand-in for Valheim's ObjectDB: the scene's item prefabs and their recipes, and an item prefab by its name's hash.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    // The items are the scene's prefabs that carry an ItemDrop.
    void AddSceneItems()
    {
        if (ZNetScene.instance != null)
            foreach (var p in ZNetScene.instance.m_prefabs) if (p != null && p.GetComponent<ItemDrop>() != null) m_items.Add(p);
        m_recipes.AddRange(Prefabs.Recipes(this));
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (var p in m_items) if (p != null && p.name.GetStableHashCode() == hash) return p;
        return null;
    }
}
