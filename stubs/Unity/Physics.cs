// Stand-in for Unity's physics and animation: Rigidbody, box colliders that rays hit, a level ground, Physics raycasts,
// line and overlap checks, Animator.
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
        // The ground: a level plane at height 0 on the "terrain" layer (the stand-in has no terrain mesh).
        static bool HitGround(Vector3 origin, Vector3 d, float maxDistance, int layerMask, out RaycastHit hit)
        {
            hit = new RaycastHit();
            if ((layerMask & (1 << LayerMask.NameToLayer("terrain"))) == 0 || d.y >= 0f || origin.y < 0f) return false;
            float t = origin.y / -d.y;
            if (t > maxDistance) return false;
            hit = new RaycastHit { point = origin + d * t, distance = t, normal = Vector3.up };
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var one = new RaycastHit[1];
            Vector3 d = direction.normalized;
            bool box = RaycastNonAlloc(origin, d, one, maxDistance, layerMask, queryTriggerInteraction) > 0;
            RaycastHit ground;
            bool onGround = HitGround(origin, d, maxDistance, layerMask, out ground);
            hitInfo = box && (!onGround || one[0].distance <= ground.distance) ? one[0] : ground;
            return box || onGround;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit hit;
            return Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        /// <summary>The live colliders on the mask whose box comes within radius of the point.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                Vector3 near = new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y), Mathf.Clamp(position.z, b.min.z, b.max.z));
                if ((near - position).magnitude <= radius) found.Add(c);
            }
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] all = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Mathf.Min(all.Length, results.Length);
            for (int i = 0; i < n; i++) results[i] = all[i];
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Tests five spheres spaced a quarter of the segment apart rather than a true capsule
            // as in Unity, so a small box between two of them can be missed.
            for (int i = 0; i <= 4; i++) if (CheckSphere(Vector3.Lerp(start, end, i / 4f), radius, layerMask, queryTriggerInteraction)) return true;
            return false;
        }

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
                // tmin starts at 0, so a ray that starts inside a box hits it at distance 0,
                // unlike Unity, where such a collider is not hit.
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
                // The normal always points back along the ray, not out of the face that was hit as
                // in Unity.
                if (hit) found.Add(new RaycastHit { point = origin + d * tmin, distance = tmin, normal = -d, collider = c });
            }
            // Sorted nearest first, while Unity's RaycastNonAlloc gives hits in no set order.
            found.Sort((x, y) => x.distance.CompareTo(y.distance));
            int n = Mathf.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }

    public class Animator : Behaviour
    {
        /// <summary>
        /// Both do nothing, unlike Unity, where Rebind resets the animated state and Update
        /// advances it.
        /// </summary>
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }
}
