// Stand-in for Valheim's ObjectDB: the item prefabs and status effects (the items' own among them) by name.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    protected virtual void Awake()
    {
        instance = this;
        AddSceneItems();
        foreach (GameObject i in m_items)
        {
            StatusEffect se = i.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect;
            if (se != null && !m_StatusEffects.Contains(se)) m_StatusEffects.Add(se);
        }
        // Rested is added by hand here, while the game already lists it among ObjectDB's status
        // effects.
        m_StatusEffects.Add(new StatusEffect { name = "Rested", m_name = "$se_rested" });
    }
    public GameObject GetItemPrefab(string name) { return m_items.Find(i => i != null && i.name == name); }
    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash); }
}
