// Stand-in for Valheim's ZoneSystem terrain: dry land at height 32 over the water level 30, but where a test puts sea
// (here, or the bed of Stubs.Sea where it floods).
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>Sea in the stand-in world: circles (x, z, radius) whose floor lies at 20.</summary>
    public readonly List<Vector3> m_sea = new List<Vector3>();

    protected virtual void Awake()
    {
        instance = this;
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
    }

    public float GetGroundHeight(Vector3 p)
    {
        if (Stubs.Sea.Covers(p)) return Stubs.Sea.Bed;
        foreach (Vector3 s in m_sea)
            if (new Vector2(p.x - s.x, p.z - s.y).magnitude <= s.z) return 20f;
        return 32f;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return true;
    }
}
