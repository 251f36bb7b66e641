// Stand-in for Valheim's Player: its custom data (kept in its profile, which Game loads when it spawns and saves when
// it leaves the world), eating, what it is doing (bed, riding, crouching, running, intro, god/ghost/fly modes), the
// creature it looks at, and the materials and stations it knows.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Player
{
    public partial class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
    }

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly List<Food> m_foods = new List<Food>();
    private bool m_inBed, m_sleeping, m_godMode, m_ghostMode, m_debugFly;
    private Character m_hoveringCreature;
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private Dictionary<string, int> m_knownStations = new Dictionary<string, int>();

    /// <summary>A material the player has held: it counts as known from then on.</summary>
    public void AddKnownItem(ItemDrop.ItemData item) { if (item != null) m_knownMaterial.Add(item.m_shared.m_name); }

    /// <summary>A crafting station the player has been at, with the highest level seen.</summary>
    public void AddKnownStation(CraftingStation station)
    {
        int have;
        int level = station.GetLevel();
        if (!m_knownStations.TryGetValue(station.m_name, out have) || level > have) m_knownStations[station.m_name] = level;
    }

    public List<Food> GetFoods() { return m_foods; }

    /// <summary>Eats one of the item from the inventory: up to three foods, not the same twice while it lasts.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null || (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f)) return false;
        if (m_foods.Count >= 3 || m_foods.Exists(f => f.m_name == item.m_shared.m_name)) return false;
        m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item.Clone(), m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina });
        if (m_inventory.ContainsItem(item)) m_inventory.RemoveItem(item, 1);
        return true;
    }

    public bool InBed() { return m_inBed; }
    public bool IsSleeping() { return m_sleeping; }
    public void SetSleeping(bool sleep) { m_sleeping = sleep; }
    public void AttachStop() { m_inBed = false; m_sleeping = false; }
    public bool IsAttached() { return m_inBed; }
    public bool IsCrouching() { return this == m_localPlayer && ZInput.GetButton("Crouch"); }
    public override bool IsRunning() { return this == m_localPlayer && ZInput.GetButton("Run"); }
    public bool InIntro() { return false; }
    public bool InGodMode() { return m_godMode; }
    public bool InGhostMode() { return m_ghostMode; }
    public bool InDebugFlyMode() { return m_debugFly; }
    public bool IsDebugFlying() { return m_debugFly; }

    /// <summary>The creature under the crosshair: the nearest living one within 20 m ahead, within 10 degrees.</summary>
    public Character GetHoverCreature()
    {
        m_hoveringCreature = null;
        float best = 20f;
        foreach (Character c in GetAllCharacters())
        {
            if (c == this || c.IsDead()) continue;
            Vector3 to = c.transform.position - transform.position;
            if (to.magnitude > best || Vector3.Angle(transform.forward, to) > 10f) continue;
            best = to.magnitude;
            m_hoveringCreature = c;
        }
        return m_hoveringCreature;
    }

    /// <summary>Lies down in a bed (the game's bed Interact does this); sleeping follows when the night comes.</summary>
    public void AttachStart(Transform attachPoint)
    {
        m_inBed = true;
        if (attachPoint != null) transform.position = attachPoint.position;
    }

}

public partial class Bed : MonoBehaviour, Interactable, Hoverable
{
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public long GetOwner() { return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L; }
    public string GetOwnerName() { return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : ""; }
    public bool IsMine() { return Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID(); }

    public string GetHoverName() { return "$piece_bed"; }
    public string GetHoverText() { return GetOwner() == 0L ? "$piece_bed_unclaimed\n[E] $piece_bed_claim" : GetOwnerName() + "\n[E] $piece_bed_sleep"; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    /// <summary>E on a bed: an unclaimed bed becomes the player's; their own bed they lie down in.</summary>
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        Player p = human as Player;
        if (repeat || p == null || m_nview == null || m_nview.GetZDO() == null) return false;
        if (GetOwner() == 0L) { m_nview.ClaimOwnership(); m_nview.GetZDO().Set(ZDOVars.s_owner, p.GetPlayerID()); m_nview.GetZDO().Set(ZDOVars.s_ownerName, p.GetPlayerName()); return true; }
        if (GetOwner() != p.GetPlayerID()) return false;
        p.AttachStart(transform);
        return true;
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    private void Awake() { instance = this; }
    // Leaving the world (logging out or quitting) saves the player's profile.
    private void OnDestroy() { SavePlayerProfile(true, true); if (instance == this) instance = null; }

    /// <summary>The spawning player gets its character's profile from characters/&lt;name&gt;.json: its id (made once, at
    /// random, when the character is new), its custom data and its saved map pins, added back to the map.</summary>
    public void LoadPlayerProfile(Player p, string name)
    {
        string file = System.IO.Path.Combine("characters", name + ".json");
        if (!System.IO.File.Exists(file)) { p.SetPlayerID(System.Random.Shared.NextInt64(1L, long.MaxValue), name); return; }
        var profile = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(file)).RootElement;
        p.SetPlayerID(profile.GetProperty("id").GetInt64(), name);
        p.m_customData = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(profile.GetProperty("customData"));
        // A profile saved before pins were kept has none.
        if (profile.TryGetProperty("pins", out var pins)) foreach (var pin in pins.EnumerateArray())
            Minimap.instance.AddPin(new Vector3(pin.GetProperty("x").GetSingle(), pin.GetProperty("y").GetSingle(), pin.GetProperty("z").GetSingle()),
                (Minimap.PinType)pin.GetProperty("type").GetInt32(), pin.GetProperty("name").GetString(), true, false);
    }

    /// <summary>Writes the local player's profile (name, id, custom data, the map's pins marked save) to characters/&lt;name&gt;.json.</summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool logout = false)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        System.IO.Directory.CreateDirectory("characters");
        var pins = Minimap.instance.m_pins.Where(pin => pin.m_save).Select(pin => new { name = pin.m_name, type = (int)pin.m_type, x = pin.m_pos.x, y = pin.m_pos.y, z = pin.m_pos.z });
        var profile = new Dictionary<string, object> { { "name", p.GetPlayerName() }, { "id", p.GetPlayerID() }, { "customData", p.m_customData }, { "pins", pins } };
        System.IO.File.WriteAllText(System.IO.Path.Combine("characters", p.GetPlayerName() + ".json"), System.Text.Json.JsonSerializer.Serialize(profile));
    }
}
