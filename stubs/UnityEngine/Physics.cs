// Stand-in for the engine's physics (UnityEngine), which can't be had here: colliders answer the
// queries the plug-in makes. Spheres (and wheels) are exact spheres; boxes, capsules, meshes and
// terrain are oriented boxes (a capsule by its bounding box, a mesh by its mesh bounds, terrain by
// its size). Physics.Simulate is the physics step: it integrates the forces rigidbodies took and
// keeps their spheres out of static colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 normal, point;
        public Rigidbody rigidbody { get { return collider ? collider.attachedRigidbody : null; } }
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled = true, isTrigger;
        public Vector3 center;
        protected Collider() { all.Add(this); }

        /// <summary>Local shape: a sphere of radius half.x, or a box of half extents half.</summary>
        internal abstract bool Local(out Vector3 half);
        internal virtual Vector3 LocalCenter { get { return center; } }

        internal bool Live { get { return this && enabled && gameObject && gameObject.activeInHierarchy; } }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        // The shape in world units at a pose: its centre, rotation, half extents, and whether it is a sphere.
        bool Pose(Vector3 position, Quaternion rotation, out Vector3 c, out Vector3 half)
        {
            Vector3 s = transform.lossyScale, h;
            bool sphere = Local(out h);
            s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            c = position + rotation * Vector3.Scale(transform.lossyScale, LocalCenter);
            half = sphere ? h * Math.Max(s.x, Math.Max(s.y, s.z)) : Vector3.Scale(h, s);
            return sphere;
        }

        internal Vector3 Closest(Vector3 p, Vector3 position, Quaternion rotation, out bool inside, out Vector3 faceNormal, out float depth)
        {
            Vector3 c, half;
            faceNormal = Vector3.up; depth = 0;
            if (Pose(position, rotation, out c, out half))
            {
                Vector3 d = p - c;
                float m = d.magnitude;
                inside = m <= half.x;
                faceNormal = m > 1e-6f ? d / m : Vector3.up;
                depth = half.x - m;
                return inside ? p : c + faceNormal * half.x;
            }
            Vector3 q = Quaternion.Inverse(rotation) * (p - c);
            var k = new Vector3(Mathf.Clamp(q.x, -half.x, half.x), Mathf.Clamp(q.y, -half.y, half.y), Mathf.Clamp(q.z, -half.z, half.z));
            inside = k.x == q.x && k.y == q.y && k.z == q.z;
            if (inside)
            {
                float dx = half.x - Math.Abs(q.x), dy = half.y - Math.Abs(q.y), dz = half.z - Math.Abs(q.z);
                Vector3 n = dx <= dy && dx <= dz ? new Vector3(Mathf.Sign(q.x), 0, 0)
                    : dy <= dz ? new Vector3(0, Mathf.Sign(q.y), 0) : new Vector3(0, 0, Mathf.Sign(q.z));
                depth = Math.Min(dx, Math.Min(dy, dz));
                faceNormal = rotation * n;
            }
            return c + rotation * k;
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            bool inside; Vector3 n; float d;
            return Closest(p, transform.position, transform.rotation, out inside, out n, out d);
        }

        public Bounds bounds
        {
            get
            {
                Vector3 c, half;
                Quaternion r = transform.rotation;
                if (Pose(transform.position, r, out c, out half)) return new Bounds(c, half * 2f);
                var b = new Bounds(c, Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(c + r * new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
                return b;
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = new RaycastHit();
            Vector3 c, half;
            Quaternion r = transform.rotation;
            float t;
            Vector3 normal;
            if (Pose(transform.position, r, out c, out half))
            {
                Vector3 o = ray.origin - c;
                float b = Vector3.Dot(o, ray.direction), q = o.sqrMagnitude - half.x * half.x, disc = b * b - q;
                if (q <= 0 || disc < 0) return false;
                t = -b - (float)Math.Sqrt(disc);
                if (t < 0) return false;
                normal = (o + ray.direction * t).normalized;
            }
            else
            {
                Quaternion inv = Quaternion.Inverse(r);
                Vector3 o = inv * (ray.origin - c), d = inv * ray.direction;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                Vector3 n = Vector3.zero;
                for (int axis = 0; axis < 3; axis++)
                {
                    float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z, da = axis == 0 ? d.x : axis == 1 ? d.y : d.z,
                        ha = axis == 0 ? half.x : axis == 1 ? half.y : half.z;
                    if (Math.Abs(da) < 1e-9f) { if (Math.Abs(oa) > ha) return false; continue; }
                    float t1 = (-ha - oa) / da, t2 = (ha - oa) / da;
                    float sign = -1f;
                    if (t1 > t2) { float x = t1; t1 = t2; t2 = x; sign = 1f; }
                    if (t1 > near)
                    {
                        near = t1;
                        n = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
                    }
                    far = Math.Min(far, t2);
                }
                if (near > far || near < 0) return false;
                t = near;
                normal = r * n;
            }
            if (t > maxDistance) return false;
            hit.collider = this; hit.distance = t; hit.point = ray.origin + ray.direction * t; hit.normal = normal;
            return true;
        }

        internal static bool Penetration(Collider a, Vector3 pa, Quaternion ra, Collider b, Vector3 pb, Quaternion rb, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0;
            Vector3 c, half;
            // Only a sphere is pushed out of another shape; other pairs report no overlap.
            if (!a.Pose(pa, ra, out c, out half)) return false;
            bool inside; Vector3 n; float depth;
            Vector3 cp = b.Closest(c, pb, rb, out inside, out n, out depth);
            if (inside) { direction = n; distance = depth + half.x; return true; }
            Vector3 v = c - cp;
            float m = v.magnitude;
            if (m >= half.x || m < 1e-6f) return false;
            direction = v / m; distance = half.x - m;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override bool Local(out Vector3 half) { half = new Vector3(radius, radius, radius); return true; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1, 1, 1);
        internal override bool Local(out Vector3 half) { half = size * 0.5f; return false; }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        internal override bool Local(out Vector3 half) { half = new Vector3(radius, Math.Max(radius, height * 0.5f), radius); return false; }
    }

    public class MeshCollider : Collider
    {
        public bool convex;
        public Mesh sharedMesh;
        internal override bool Local(out Vector3 half)
        {
            half = sharedMesh ? sharedMesh.bounds.extents : Vector3.zero;
            return false;
        }
        internal override Vector3 LocalCenter { get { return sharedMesh ? sharedMesh.bounds.center : Vector3.zero; } }
    }

    public class TerrainCollider : Collider
    {
        /// <summary>Stands for the terrain data: the box the ground fills, its top face at y = size.y / 2 of center.</summary>
        public Vector3 size = new Vector3(1000, 10, 1000);
        internal override bool Local(out Vector3 half) { half = size * 0.5f; return false; }
    }

    public class WheelCollider : Collider
    {
        public float radius = 0.5f;
        internal override bool Local(out Vector3 half) { half = new Vector3(radius, radius, radius); return true; }
    }

    public static class Physics
    {
        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction triggers)
        {
            // QueryTriggerInteraction.UseGlobal is treated as Collide here, while Unity resolves
            // it from Physics.queriesHitTriggers.
            foreach (Collider c in Collider.all.ToArray())
                if (c.Live && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction triggers)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x,
                    (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            int n = 0;
            foreach (Collider c in Live(layerMask, triggers))
                if (n < results.Length && c.bounds.Intersects(box)) results[n++] = c;
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var ray = new Ray(origin, direction);
            int n = 0;
            RaycastHit hit;
            foreach (Collider c in Live(layerMask, triggers))
                if (n < results.Length && c.Raycast(ray, out hit, maxDistance)) results[n++] = hit;
            return n;
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // Unity's ComputePenetration also handles a box, capsule or convex mesh as the first
            // collider; here those give false.
            return Collider.Penetration(colliderA, positionA, rotationA, colliderB, positionB, rotationB, out direction, out distance);
        }

        /// <summary>
        /// The physics step: moves every dynamic rigidbody by the force it took, then pushes its
        /// sphere colliders out of static colliders, stopping the motion into them and taking
        /// friction (coefficient 0.8) from the motion along them.
        /// </summary>
        public static void Simulate(float step)
        {
            foreach (Rigidbody body in Rigidbody.all.ToArray())
            {
                if (!body) continue;
                if (!body.isKinematic && body.mass > 0)
                {
                    // No gravity is added, and angular velocity is neither integrated nor changed,
                    // unlike Unity's simulation step, which applies gravity to bodies that use it
                    // and rotates them.
                    body.velocity += body.force * (step / body.mass);
                    body.transform.position += body.velocity * step;
                    foreach (Collider own in body.GetComponentsInChildren<Collider>(false))
                        foreach (Collider other in Live(~0, QueryTriggerInteraction.Ignore))
                        {
                            Vector3 n; float depth;
                            if (!own.Live || own.isTrigger || own.attachedRigidbody != body || other.attachedRigidbody ||
                                !ComputePenetration(own, own.transform.position, own.transform.rotation,
                                other, other.transform.position, other.transform.rotation, out n, out depth)) continue;
                            body.transform.position += n * depth;
                            float into = Vector3.Dot(body.velocity, n);
                            if (into >= 0) continue;
                            Vector3 along = body.velocity - n * into;
                            float slip = along.magnitude, stop = Math.Min(slip, -0.8f * into);
                            body.velocity = slip > 1e-6f ? along * (1 - stop / slip) : Vector3.zero;
                        }
                }
                body.force = Vector3.zero;
            }
        }
    }
}
