// Stand-in for the Unity engine: plain physics. Sphere, axis-aligned box and upright capsule colliders,
// ray/sphere/capsule casts and overlap checks, and a CharacterController that does not move into solid boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// Always the collider's own transform in this stub; Unity gives the hit rigidbody's
        /// transform when the collider has one.
        /// </summary>
        public Transform transform => collider?.transform;
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;

        // Nearest entry distance of a ray inflated by radius along a unit direction, or -1.
        internal abstract float Cast(Vector3 origin, Vector3 dir, float inflate, out Vector3 normal);
        internal abstract float Distance(Vector3 p);
        internal abstract (Vector3 min, Vector3 max) Bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// The box ignores the transform's rotation here and stays aligned to the world axes,
        /// unlike Unity, whose box colliders turn with their transform.
        /// </summary>
        internal override (Vector3 min, Vector3 max) Bounds
        {
            get
            {
                Vector3 s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
                Vector3 c = transform.position + Vector3.Scale(center, transform.lossyScale);
                return (c - s, c + s);
            }
        }

        internal override float Distance(Vector3 p)
        {
            var (min, max) = Bounds;
            Vector3 q = Vector3.Max(min, Vector3.Min(max, p));
            return (p - q).magnitude;
        }

        internal override float Cast(Vector3 o, Vector3 d, float r, out Vector3 normal)
        {
            var (min, max) = Bounds;
            min -= Vector3.one * r;
            max += Vector3.one * r;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            normal = Vector3.zero;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) return -1f;
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tmin)
                {
                    tmin = t1;
                    normal = new Vector3(i == 0 ? sign : 0, i == 1 ? sign : 0, i == 2 ? sign : 0);
                }
                tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return -1f;
            }
            return tmin >= 0 ? tmin : -1f;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        /// <summary>
        /// Neither center nor radius is scaled by the transform here, unlike Unity, which scales
        /// both by the lossy scale.
        /// </summary>
        internal Vector3 WorldCenter => transform.position + center;
        internal override (Vector3 min, Vector3 max) Bounds => (WorldCenter - Vector3.one * radius, WorldCenter + Vector3.one * radius);
        internal override float Distance(Vector3 p) => MathF.Max(0f, (p - WorldCenter).magnitude - radius);
        internal override float Cast(Vector3 o, Vector3 d, float r, out Vector3 normal)
        {
            float t = Physics.RaySphere(o, d, WorldCenter, radius + r);
            normal = t >= 0 ? (o + d * t - WorldCenter).normalized : Vector3.zero;
            return t;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;

        /// <summary>
        /// The capsule always stands along world Y and ignores rotation and scale, unlike Unity,
        /// whose capsules follow their direction setting and transform.
        /// </summary>
        internal (Vector3 a, Vector3 b) Segment
        {
            get
            {
                Vector3 c = transform.position + center;
                float half = MathF.Max(0f, height / 2f - radius);
                return (c - Vector3.up * half, c + Vector3.up * half);
            }
        }
        internal override (Vector3 min, Vector3 max) Bounds
        {
            get
            {
                Vector3 c = transform.position + center;
                return (c - new Vector3(radius, height / 2f, radius), c + new Vector3(radius, height / 2f, radius));
            }
        }
        internal override float Distance(Vector3 p)
        {
            var (a, b) = Segment;
            float y = Mathf.Clamp(p.y, a.y, b.y);
            return MathF.Max(0f, (p - new Vector3(a.x, y, a.z)).magnitude - radius);
        }
        internal override float Cast(Vector3 o, Vector3 d, float r, out Vector3 normal)
        {
            var (a, b) = Segment;
            float rr = radius + r;
            float best = -1f;
            foreach (var c in new[] { a, b })
            {
                float t = Physics.RaySphere(o, d, c, rr);
                if (t >= 0 && (best < 0 || t < best)) best = t;
            }
            // The vertical cylinder between the two end spheres.
            float dx = d.x, dz = d.z, ox = o.x - a.x, oz = o.z - a.z;
            float qa = dx * dx + dz * dz, qb = 2 * (ox * dx + oz * dz), qc = ox * ox + oz * oz - rr * rr;
            float disc = qb * qb - 4 * qa * qc;
            if (qa > 1e-8f && disc >= 0)
            {
                float t = (-qb - MathF.Sqrt(disc)) / (2 * qa);
                if (t >= 0)
                {
                    float y = o.y + d.y * t;
                    if (y >= a.y && y <= b.y && (best < 0 || t < best)) best = t;
                }
            }
            if (best >= 0)
            {
                Vector3 p = o + d * best;
                normal = (p - new Vector3(a.x, Mathf.Clamp(p.y, a.y, b.y), a.z)).normalized;
            }
            else normal = Vector3.zero;
            return best;
        }
    }

    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public sealed class CharacterController : CapsuleCollider
    {
        public float skinWidth = 0.02f;
        public float stepOffset = 0.3f;
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; }
        private readonly HashSet<Collider> triggersInside = new HashSet<Collider>();

        public CharacterController()
        {
            center = new Vector3(0, 1f, 0);
            radius = 0.5f;
            height = 2f;
        }

        /// <summary>
        /// Moves one axis at a time, Y first, and stops each axis at the first box in the way. Only
        /// box colliders block, and there is no sliding, stepping or slope limit, so stepOffset is
        /// never read. Unity's CharacterController collides with every collider type and uses
        /// stepOffset and slopeLimit.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 start = transform.position;
            CollisionFlags flags = CollisionFlags.None;
            isGrounded = false;
            foreach (int axis in new[] { 1, 0, 2 })
            {
                float amount = axis == 0 ? motion.x : axis == 1 ? motion.y : motion.z;
                if (amount == 0f) continue;
                Vector3 step = new Vector3(axis == 0 ? amount : 0, axis == 1 ? amount : 0, axis == 2 ? amount : 0);
                Vector3 from = transform.position;
                transform.position = from + step;
                if (!BlockedBySolid()) continue;
                // Largest fraction of the step that stays clear of solid boxes.
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 12; i++)
                {
                    float mid = (lo + hi) / 2f;
                    transform.position = from + step * mid;
                    if (BlockedBySolid()) hi = mid; else lo = mid;
                }
                transform.position = from + step * lo;
                if (axis == 1) { flags |= amount < 0 ? CollisionFlags.Below : CollisionFlags.Above; isGrounded = amount < 0; }
                else flags |= CollisionFlags.Sides;
            }
            velocity = Time.deltaTime > 0 ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            SendTriggers();
            return flags;
        }

        private bool BlockedBySolid()
        {
            var (min, max) = Bounds;
            foreach (var c in EngineHost.FindAll<Collider>())
            {
                if (c == this || c.isTrigger || !c.enabled || c is not BoxCollider box) continue;
                var (bmin, bmax) = box.Bounds;
                if (min.x < bmax.x && max.x > bmin.x && min.y < bmax.y && max.y > bmin.y && min.z < bmax.z && max.z > bmin.z) return true;
            }
            return false;
        }

        /// <summary>
        /// Sends only OnTriggerEnter, and only to this object's behaviours. Unity also sends it to
        /// the trigger's object, and sends OnTriggerStay and OnTriggerExit as well.
        /// </summary>
        private void SendTriggers()
        {
            var (min, max) = Bounds;
            var now = new HashSet<Collider>();
            foreach (var c in EngineHost.FindAll<Collider>())
            {
                if (c == this || !c.isTrigger || !c.enabled) continue;
                var (bmin, bmax) = c.Bounds;
                if (min.x <= bmax.x && max.x >= bmin.x && min.y <= bmax.y && max.y >= bmin.y && min.z <= bmax.z && max.z >= bmin.z) now.Add(c);
            }
            foreach (var c in now)
            {
                if (triggersInside.Contains(c)) continue;
                foreach (var mb in gameObject.GetComponents<MonoBehaviour>()) EngineHost.Send(mb, "OnTriggerEnter", c);
            }
            triggersInside.Clear();
            triggersInside.UnionWith(now.Where(c => c));
        }
    }

    public static class Physics
    {
        public const int AllLayers = ~0;
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int IgnoreRaycastLayer = 1 << 2;
        public static bool queriesHitTriggers = true;

        internal static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc > 0f && b > 0f) return -1f;
            float disc = b * b - cc;
            if (disc < 0f) return -1f;
            float t = -b - MathF.Sqrt(disc);
            return t < 0 ? -1f : t;
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return EngineHost.FindAll<Collider>().Where(c => c.enabled && (triggers || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0);
        }

        // Casts a sphere of the given radius; colliders that already hold the start are not hit, as in Unity.
        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            direction = direction.normalized;
            float best = float.PositiveInfinity;
            foreach (var c in Candidates(layerMask, q))
            {
                if (c.Distance(origin) <= radius) continue;
                float t = c.Cast(origin, direction, radius, out Vector3 normal);
                if (t < 0 || t > maxDistance || t >= best) continue;
                best = t;
                hit = new RaycastHit { distance = t, normal = normal, collider = c, point = origin + direction * t - normal * radius };
            }
            return hit.collider != null;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(ray.origin, 0f, ray.direction, out hitInfo, maxDistance, layerMask, q);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, q);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, q);
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // The capsule as spheres along its segment; the nearest of their hits.
            hitInfo = default;
            bool any = false;
            // Five spheres sampled along the segment, unlike Unity's continuous swept capsule, so
            // a thin collider that lies between two samples can be missed.
            for (int i = 0; i <= 4; i++)
            {
                Vector3 p = Vector3.Lerp(point1, point2, i / 4f);
                if (Cast(p, radius, direction, out RaycastHit h, maxDistance, layerMask, q) && (!any || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Candidates(layerMask, q).Any(c => c.Distance(position) <= radius);
        }
    }
}
