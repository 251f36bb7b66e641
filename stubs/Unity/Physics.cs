// Stand-in for Unity's physics and animation: Rigidbody, box colliders that rays hit, Physics raycasts, Animator.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>A body whose position is its object's position; velocity is kept, not integrated.</summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    /// <summary>An axis-aligned box around its object (rotation is not applied).</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds { get { return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale)); } }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public static class Physics
    {
        /// <summary>Rays against the live box colliders, nearest first.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                float tmin = 0f, tmax = maxDistance;
                bool hit = true;
                for (int i = 0; i < 3 && hit; i++)
                {
                    float o = origin[i], v = d[i], lo = b.min[i], hi = b.max[i];
                    if (Mathf.Abs(v) < 1e-6f) { if (o < lo || o > hi) hit = false; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                    tmin = Mathf.Max(tmin, t1); tmax = Mathf.Min(tmax, t2);
                    if (tmin > tmax) hit = false;
                }
                if (hit) found.Add(new RaycastHit { point = origin + d * tmin, distance = tmin, normal = -d, collider = c });
            }
            found.Sort((x, y) => x.distance.CompareTo(y.distance));
            int n = Mathf.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }

    public class Animator : Behaviour
    {
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }
}
