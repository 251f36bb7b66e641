// Stand-in for Valheim's world markers and readings that the companion looks at: Heightmap biomes (by distance from the
// world's centre), the current random event, locations (a dungeon's entrance area), dungeon teleports, flying birds,
// plants, projectiles, animals' AI, and SE_Stats (a status effect's resistances and carry weight).
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    // Rings out from the centre, as the world grows harder outwards.
    public static Biome FindBiome(Vector3 point)
    {
        float d = new Vector2(point.x, point.z).magnitude;
        if (d < 1000f) return Biome.Meadows;
        if (d < 2500f) return Biome.BlackForest;
        if (d < 4000f) return Biome.Swamp;
        if (d < 5500f) return Biome.Mountain;
        if (d < 7000f) return Biome.Plains;
        if (d < 8500f) return Biome.Mistlands;
        return Biome.AshLands;
    }
}

public partial class RandomEvent
{
    public string m_name = "";
}

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private RandomEvent m_randomEvent;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public RandomEvent GetCurrentRandomEvent() { return m_randomEvent; }
    /// <summary>Starts (or with null ends) the event the world is in.</summary>
    public void SetRandomEvent(RandomEvent ev, Vector3 pos) { m_randomEvent = ev; }
}

public partial class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;
    public bool m_hasInterior;
    static readonly List<Location> s_allLocations = new List<Location>();
    private void Awake() { s_allLocations.Add(this); }
    private void OnDestroy() { s_allLocations.Remove(this); }

    /// <summary>The location whose area holds the point (its interior lies straight above it).</summary>
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location l in s_allLocations)
        {
            Vector3 d = point - l.transform.position;
            if (new Vector2(d.x, d.z).magnitude < l.m_exteriorRadius) return l;
        }
        return null;
    }
}

public partial class Teleport : MonoBehaviour
{
    public Teleport m_targetPoint;
}

public partial class RandomFlyingBird : MonoBehaviour { }

public partial class Plant : MonoBehaviour
{
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public partial class Projectile : MonoBehaviour
{
    public float m_gravity;
}

public partial class AnimalAI : BaseAI { }

public partial class HitData
{
    [System.Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}

public partial class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_addMaxCarryWeight;
}
