// Stand-in for Valheim's ObjectDB: the item prefabs, by name.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    // The items are the scene's prefabs that carry an ItemDrop.
    private void Awake()
    {
        instance = this;
        if (ZNetScene.instance != null)
            foreach (var p in ZNetScene.instance.m_prefabs) if (p != null && p.GetComponent<ItemDrop>() != null) m_items.Add(p);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var p in m_items) if (p != null && p.name == name) return p;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (var p in m_items) if (p != null && p.name.GetStableHashCode() == hash) return p;
        return null;
    }
}
