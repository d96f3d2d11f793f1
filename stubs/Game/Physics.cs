// Stand-in for the engine's physics: every collider is an axis-aligned box at its transform's
// position, found by ray, line and sphere queries filtered by layer mask, enabled flag and triggers.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);
        /// <summary>
        /// Min and Max here ignore the transform's rotation and scale, unlike Unity, where a box
        /// collider turns and scales with its transform.
        /// </summary>
        internal Vector3 Min => transform.position + center - size / 2f;
        internal Vector3 Max => transform.position + center + size / 2f;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>
        /// Only QueryTriggerInteraction.Ignore drops triggers here, so UseGlobal acts as Collide;
        /// Unity resolves UseGlobal through Physics.queriesHitTriggers, which is true unless
        /// changed.
        /// </summary>
        static BoxCollider[] Boxes(int mask, QueryTriggerInteraction q) => GameObject.All
            .Where(g => g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
            .SelectMany(g => g.Components.OfType<BoxCollider>())
            .Where(c => c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)).ToArray();

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);

        // A ray that starts inside a box doesn't hit it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            var d = direction.normalized;
            float best = float.MaxValue;
            foreach (var box in Boxes(layerMask, q))
            {
                float near = 0f, far = maxDistance;
                float[] o = { origin.x, origin.y, origin.z }, v = { d.x, d.y, d.z };
                Vector3 mn = box.Min, mx = box.Max;
                float[] lo = { mn.x, mn.y, mn.z }, hi = { mx.x, mx.y, mx.z };
                bool inside = true, miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    inside &= o[i] > lo[i] && o[i] < hi[i];
                    if (Math.Abs(v[i]) < 1e-8f) { miss = o[i] < lo[i] || o[i] > hi[i]; continue; }
                    float t1 = (lo[i] - o[i]) / v[i], t2 = (hi[i] - o[i]) / v[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (miss || inside || near >= best) continue;
                best = near;
                hit = new RaycastHit { point = origin + d * near, distance = near, collider = box };
            }
            return hit.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);

        // Fills the given array and returns how many went in.
        public static int OverlapSphereNonAlloc(Vector3 p, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (var box in Boxes(layerMask, q))
            {
                if (n == results.Length) break;
                Vector3 mn = box.Min, mx = box.Max;
                var closest = new Vector3(Mathf.Clamp(p.x, mn.x, mx.x), Mathf.Clamp(p.y, mn.y, mx.y), Mathf.Clamp(p.z, mn.z, mx.z));
                if ((closest - p).sqrMagnitude <= radius * radius) results[n++] = box;
            }
            return n;
        }
    }
}
