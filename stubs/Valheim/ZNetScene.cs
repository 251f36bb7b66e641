// Stand-in for Valheim's ZNetScene (the prefabs by name, and the objects that stand for the world's ZDOs).
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // The game's prefabs (stubs/Valheim/Prefabs.cs); a mod or the host adds more here, GetPrefab finds them by name.
    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(Prefabs.All());
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab;
        if (m_namedPrefabs.TryGetValue(hash, out prefab) && prefab != null) return prefab;
        foreach (GameObject go in m_prefabs)
            if (go != null && go.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = go; return go; }
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView nview = zdo != null ? FindInstance(zdo) : null;
        return nview != null ? nview.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        ZNetView nview;
        return m_instances.TryGetValue(zdo, out nview) ? nview : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView nview) { m_instances[zdo] = nview; }

    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        ZNetView held;
        if (m_instances.TryGetValue(zdo, out held) && held == nview) m_instances.Remove(zdo);
    }

    // Destroys the object and, if this peer owns it, its ZDO everywhere.
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // Makes the objects for ZDOs that came from the network, and removes those whose ZDO is gone.
    private void Update()
    {
        ZDOMan man = ZDOMan.instance;
        if (man == null) return;
        foreach (ZDO zdo in new List<ZDO>(man.m_arrived))
        {
            if (zdo.IsValid() && !m_instances.ContainsKey(zdo))
            {
                GameObject prefab = GetPrefab(zdo.GetPrefab());
                if (prefab == null) continue;
                ZNetView.m_initZDO = zdo;
                Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
                ZNetView.m_initZDO = null;
            }
            man.m_arrived.Remove(zdo);
        }
        foreach (KeyValuePair<ZDO, ZNetView> kv in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (kv.Key.IsValid()) continue;
            m_instances.Remove(kv.Key);
            if (kv.Value != null) { kv.Value.ResetZDO(); Object.Destroy(kv.Value.gameObject); }
        }
    }
}
