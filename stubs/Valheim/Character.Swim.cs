// Stand-in for Valheim's Character swimming: in water deeper than m_swimDepth a character floats m_swimDepth under the
// surface, moves with its strokes and calls OnSwimming; in shallower water it stands on the bed. The water is Stubs.Sea.
using Stubs;
using UnityEngine;

namespace Stubs
{
    /// <summary>The stand-in's sea: its surface and bed heights (metres) over the whole world, or within a radius of the
    /// world's centre (land beyond); dry while the surface is at or below the bed (as in a new world).</summary>
    public static class Sea
    {
        public static float Level = -10000f, Bed = -10000f, Radius;
        public static void Flood(float level, float bed, float radius = float.PositiveInfinity) { Level = level; Bed = bed; Radius = radius; }
        public static void Dry() { Level = Bed = -10000f; }
        public static bool Covers(Vector3 p) { return Level > Bed && new Vector2(p.x, p.z).magnitude <= Radius; }
    }
}

public partial class Character
{
    public float m_swimDepth = 1.4f;
    public float m_swimSpeed = 2f;
    protected float m_liquidLevel = -10000f;
    protected bool m_swimming;
    protected Vector3 m_swimDir;

    public bool IsSwimming() { return m_swimming; }
    public float GetLiquidLevel() { return m_liquidLevel; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up * 0.9f; }
    public Vector3 GetHeadPoint() { return transform.position + Vector3.up * 1.7f; }
    public virtual bool IsEncumbered() { return false; }

    protected virtual void OnSwimming(Vector3 targetVel, float dt) { }

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        Walk(dt);
        Vector3 pos = transform.position;
        m_liquidLevel = Sea.Level;
        bool inWater = Sea.Covers(pos) && pos.y < Sea.Level && !IsDead();
        m_swimming = inWater && Sea.Level - Sea.Bed > m_swimDepth;
        if (!inWater) return;
        if (m_swimming)
        {
            Vector3 targetVel = m_swimDir * m_swimSpeed;
            pos += targetVel * dt;
            pos.y = Sea.Level - m_swimDepth;
            transform.position = pos;
            OnSwimming(targetVel, dt);
        }
        else transform.position = new Vector3(pos.x, Sea.Bed, pos.z);
    }
}
