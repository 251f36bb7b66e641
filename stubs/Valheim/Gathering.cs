// Stand-in for Valheim's MineRock (a rock that breaks into its drops), DropTable, Pickable (a bush or crop picked for
// its item), CharacterDrop (what a creature leaves when it dies), Fish (a fish in the water, caught as its item) and
// Smelter (ore and fuel in, metal out beside it after its time).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class DropTable
{
    [Serializable]
    public struct DropData { public GameObject m_item; public int m_stackMin; public int m_stackMax; }
    public List<DropData> m_drops = new List<DropData>();

    public List<GameObject> GetDropList()
    {
        var l = new List<GameObject>();
        // Every entry drops here, while the real DropTable rolls its drop chance and picks a
        // weighted number of entries.
        foreach (DropData d in m_drops) for (int i = UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1); i > 0; i--) l.Add(d.m_item);
        return l;
    }

    /// <summary>Each item lies a little apart, half a metre above the spot.</summary>
    internal static void Spawn(List<GameObject> items, Vector3 at)
    {
        for (int i = 0; i < items.Count; i++) UnityEngine.Object.Instantiate(items[i], at + new Vector3(i * 0.3f, 0.5f, 0f), Quaternion.identity);
    }
}

public partial class MineRock : MonoBehaviour
{
    public string m_name = "Rock";
    public float m_health = 40f;
    public DropTable m_dropItems = new DropTable();
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        // Only pickaxe damage counts and no tool tier is checked, unlike the real MineRock.
        float hp = zdo.GetFloat("health", m_health) - hit.m_damage.m_pickaxe;
        zdo.Set("health", hp);
        if (hp > 0f) return;
        DropTable.Spawn(m_dropItems.GetDropList(), transform.position);
        m_nview.Destroy();
    }
}

public partial class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool CanBePicked() { return m_nview != null && m_nview.GetZDO() != null && !m_nview.GetZDO().GetBool("picked", false); }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        // Once picked it never grows back here, while the real Pickable respawns after its time.
        m_nview.GetZDO().Set("picked", true);
        var items = new List<GameObject>();
        for (int i = 0; i < m_amount; i++) items.Add(m_itemPrefab);
        DropTable.Spawn(items, transform.position);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public partial class CharacterDrop : MonoBehaviour
{
    public DropTable m_drops = new DropTable();

    private void Start()
    {
        Character c = GetComponent<Character>();
        if (c != null) c.m_onDeath += () => DropTable.Spawn(m_drops.GetDropList(), transform.position);
    }
}

public partial class Fish : MonoBehaviour
{
    public string m_name = "Fish";
}

public partial class Smelter : MonoBehaviour
{
    [Serializable]
    public partial class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }

    public string m_name = "$piece_smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private ItemConversion GetItemConversion(string itemName) { return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName); }
    private bool IsItemAllowed(string itemName) { return GetItemConversion(itemName) != null; }
    private string Queue() { return m_nview.GetZDO().GetString("queue", ""); }
    private int GetQueueSize() { return Queue().Length == 0 ? 0 : Queue().Split(',').Length; }
    private float GetFuel() { return m_nview.GetZDO().GetFloat("fuel", 0f); }

    private void RPC_AddOre(long sender, string name)
    {
        if (m_nview.IsOwner() && IsItemAllowed(name)) m_nview.GetZDO().Set("queue", Queue().Length == 0 ? name : Queue() + "," + name);
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set("fuel", Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }

    // The first ore in the queue turns into its metal when its time is up, burning its fuel.
    private void Update()
    {
        if (m_nview == null || m_nview.GetZDO() == null || !m_nview.IsOwner() || GetQueueSize() == 0 || GetFuel() < m_fuelPerProduct) return;
        ZDO zdo = m_nview.GetZDO();
        float t = zdo.GetFloat("accTime", 0f) + Time.deltaTime;
        if (t < m_secPerProduct) { zdo.Set("accTime", t); return; }
        zdo.Set("accTime", 0f);
        string[] q = Queue().Split(',');
        zdo.Set("queue", string.Join(",", q, 1, q.Length - 1));
        zdo.Set("fuel", GetFuel() - m_fuelPerProduct);
        ItemConversion c = GetItemConversion(q[0]);
        if (c != null && c.m_to != null) Instantiate(c.m_to.gameObject, transform.position + transform.forward * 1.5f + Vector3.up * 0.5f, Quaternion.identity);
    }
}
