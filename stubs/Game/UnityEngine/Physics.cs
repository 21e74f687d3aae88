// Stand-in for Unity's physics queries: sphere and axis-aligned box colliders on a game object's
// layer, Raycast and OverlapSphere over the active ones, and rigidbodies that keep a velocity
// (nothing integrates it).
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only VelocityChange exists here, and AddForce adds the force straight to velocity for it.
    /// Unity also defines Force, Acceleration and Impulse, which scale by mass or time.
    /// </summary>
    public enum ForceMode { VelocityChange }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>Offset of the shape from the transform, in world axes.</summary>
        public Vector3 center;

        internal Vector3 Center => transform.position + center;

        /// <summary>Distance along a unit ray to the first surface crossing; -1 when missed or when
        /// the ray starts inside (as in Unity).</summary>
        internal abstract float Intersect(Vector3 origin, Vector3 dir);

        internal abstract bool Overlaps(Vector3 point, float radius);
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal override float Intersect(Vector3 origin, Vector3 dir)
        {
            Vector3 m = origin - Center;
            float c = m.sqrMagnitude - radius * radius;
            if (c <= 0f) return -1f;
            float b = Vector3.Dot(m, dir);
            float disc = b * b - c;
            if (b > 0f || disc < 0f) return -1f;
            return -b - Mathf.Sqrt(disc);
        }

        internal override bool Overlaps(Vector3 point, float r) => (point - Center).magnitude <= radius + r;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        internal override float Intersect(Vector3 origin, Vector3 dir)
        {
            // The box stays aligned with the world axes and ignores the transform's rotation and
            // scale. In Unity a BoxCollider turns and scales with its transform.
            Vector3 min = Center - size / 2f, max = Center + size / 2f;
            if (origin.x > min.x && origin.x < max.x && origin.y > min.y && origin.y < max.y
                && origin.z > min.z && origin.z < max.z) return -1f;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            if (!Slab(origin.x, dir.x, min.x, max.x, ref tNear, ref tFar)) return -1f;
            if (!Slab(origin.y, dir.y, min.y, max.y, ref tNear, ref tFar)) return -1f;
            if (!Slab(origin.z, dir.z, min.z, max.z, ref tNear, ref tFar)) return -1f;
            return tNear >= 0f && tNear <= tFar ? tNear : -1f;
        }

        private static bool Slab(float o, float d, float min, float max, ref float tNear, ref float tFar)
        {
            if (Mathf.Abs(d) < 1e-8f) return o >= min && o <= max;
            float t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tNear) tNear = t1;
            if (t2 < tFar) tFar = t2;
            return tNear <= tFar;
        }

        internal override bool Overlaps(Vector3 point, float r)
        {
            Vector3 min = Center - size / 2f, max = Center + size / 2f;
            Vector3 closest = new Vector3(Mathf.Clamp(point.x, min.x, max.x),
                Mathf.Clamp(point.y, min.y, max.y), Mathf.Clamp(point.z, min.z, max.z));
            return (closest - point).magnitude <= r;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;

        public Vector3 position => transform.position;

        /// <summary>A velocity change, the only mode the mod uses.</summary>
        public void AddForce(Vector3 force, ForceMode mode) { velocity += force; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        /// <summary>The nearest enabled collider on a layer in the mask, within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return false;
            float best = float.PositiveInfinity;
            foreach (Collider c in Active())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                float t = c.Intersect(origin, dir);
                if (t < 0f || t > maxDistance || t >= best) continue;
                best = t;
                hitInfo = new RaycastHit { point = origin + dir * t, distance = t, collider = c };
            }
            return hitInfo.collider != null;
        }

        /// <summary>Every enabled collider touching the sphere, on any layer but Ignore Raycast.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            var found = new List<Collider>();
            foreach (Collider c in Active())
                if ((DefaultRaycastLayers & (1 << c.gameObject.layer)) != 0 && c.Overlaps(position, radius))
                    found.Add(c);
            return found.ToArray();
        }

        private static List<Collider> Active()
        {
            var all = new List<Collider>();
            foreach (Scene s in SceneManager.Loaded())
                foreach (GameObject root in s.Roots())
                    root.Collect(all, false);
            all.RemoveAll(c => !c.enabled);
            return all;
        }
    }
}
