/*
 * Geometry for cloth contact and sanity checks. GroundPlane is a plane bounded by a horizontal
 * reach that pushes points out to a skin and damps their tangential velocity. Sea and
 * ConfirmedFallback build water and near-ground planes placed below the origin along up, and
 * return a default plane with zero reach, which never applies, when their conditions fail. Static
 * helpers flag frame rebasing and drop implausible deltas. SettlingFlow spreads a wind load
 * over 48 rim directions, and ContactEnvelope snapshots 648 node states before a step and
 * restores them if the result moved too far.
 */
using System;

namespace physicschute {
    internal struct GroundPlane {
        public readonly V Point, Normal;
        public readonly float Skin, Reach;
        public readonly bool Water;
        public GroundPlane(V point, V normal, float skin, float reach, bool water = false) {
            Point = point;
            Normal = normal.Unit(new V(0, 1, 0));
            Skin = skin;
            Reach = reach;
            Water = water;
        }
        // Water plane at sea level, only while splashed, within the given depth
        // and below the terrain contact.
        internal static GroundPlane Sea(bool splashed, float altitude, float lift,
                float depth, float terrainHit, V up, float radius) {
            // Only a splashed state within depth of sea level, below terrainHit once lift is
            // added, with a usable up vector yields a real plane.
            if (!splashed || !(Math.Abs(altitude) < depth) || !(altitude + lift < terrainHit)
                    || up.Sq < 0.5f) return new GroundPlane();
            return new GroundPlane(up.Unit(new V(0, 1, 0)) * (-altitude), up,
                0.024f, radius * 3.4f, true);
        }
        internal float Retention(float seconds) {
            // Fraction of tangential velocity kept per 0.01 s; water is softer.
            float oneSecond = Water ? 0.49f : 0.76f;
            // Other step lengths compound the per-0.01 s factor: 0.02 s on land keeps 0.76² ≈
            // 0.58.
            return seconds == 0.01f ? oneSecond
                : (float)Math.Pow(oneSecond, seconds * 100f);
        }

        public float Distance(V p) { return V.Dot(p - Point, Normal); }

        public bool Applies(V p) {
            // Measures the in-plane offset from Point, so a default plane with zero reach never
            // applies.
            if (Reach <= 0) return false;
            V d = p - Point; V h = d - Normal * V.Dot(d, Normal);
            return h.Sq < Reach * Reach;
        }

        // Pushes a point out to the skin, keeps outward normal velocity and
        // scales the tangential velocity by the retention.
        public bool Resolve(ref V p, ref V v) {
            return Resolve(ref p, ref v, Retention(0.01f));
        }
        public bool Resolve(ref V p, ref V v, float retention) {
            float d = Distance(p);
            // Points already beyond the skin, or outside reach, are left untouched.
            if (d >= Skin || !Applies(p)) return false;
            p = p + Normal * (Skin - d);
            float vn = V.Dot(v, Normal);
            V t = v - Normal * vn;
            // Inward normal speed is dropped so the point does not re-enter; outward speed is
            // kept.
            v = t * retention + Normal * Math.Max(0f, vn);
            return true;
        }

        // Apply the same clearance used by the solver without mutating solver state.
        public V RenderPoint(V p) {
            if (!Applies(p)) return p;
            float d = Distance(p);
            return !(d < Skin) ? p : p + Normal * (Skin - d);
        }

        public static GroundPlane ConfirmedFallback(float agl, float mountOffset, V up, float radius,
                bool confirmed) {
            // Example: agl 1.2 and mountOffset 0.5 put the plane 1.7 below the origin along up.
            // Unconfirmed contact or heights above 4.8 give a plane that never applies.
            if (!confirmed || !(agl >= 0f) || agl > 4.8f || up.Sq < 0.5f) return new GroundPlane();
            float d = Math.Max(-0.15f, Math.Min(8f, agl + mountOffset));
            return new GroundPlane(up.Unit(new V(0, 1, 0)) * (-d), up, 0.026f, radius * 2.12f);
        }

        public static V SweepStart(V previous, V travel) {
            return previous - travel;
        }

        // True when the move from one position to the next is not explained by the
        // velocity over the step, or when any input is out of range.
        public static bool SceneRebased(V from, V to, V velocity, float dt) {
            if (!(from.Sq < 1e16f) || !(to.Sq < 1e16f) || !(velocity.Sq < 1e12f)
                    || !(dt > 0f) || dt > 0.08001f) return true;
            // Allows at least 18 of unexplained motion, or 14% of speed: at 200 m/s the budget is
            // 28.
            float budget = Math.Max(18f, velocity.Len * 0.14f);
            V expected = to - from - velocity * dt;
            return expected.Sq > budget * budget;
        }

        // A delta beyond 2 m plus 1000 m/s over the step is dropped.
        public static V StableDelta(V value, float dt) {
            // At dt 0.02 the bound is 22; longer steps count as 0.08.
            float bound = 2 + 1000 * Math.Min(0.08f, Math.Max(0f, dt));
            return !(value.Sq < bound * bound) ? new V() : value;
        }
    }

    internal static class SettlingFlow {
        internal static void Sample(V wind, V gravity, float density, float relaxation,
                V frame, V axis, float[] cs, float[] sn, V[] output) {
            V load = (gravity * -1f).Unit(axis);
            // Wind along the reversed gravity direction is removed, leaving the flow across the
            // surface.
            V surfaceFlow = wind - load * V.Dot(wind, load);
            float speed2 = surfaceFlow.Sq;
            // Negligible cross flow or no density zeroes every output.
            if (!(speed2 > 0.0001f) || !(density > 0f)) {
                Array.Clear(output, 0, output.Length); return;
            }
            V flow = surfaceFlow * (1f / (float)Math.Sqrt(speed2));
            float dynamic = 0.5f * density * speed2;
            // Saturates with dynamic pressure q. Density 1.2 and speed 5 give q = 15 and force
            // 7.5·15/43 ≈ 2.6 at relaxation 0; full relaxation cuts it by 84%.
            float force = 7.5f * (dynamic / (dynamic + 28f)) * (1f - 0.84f * relaxation);
            float x = V.Dot(flow, frame), y = V.Dot(flow, V.Cross(axis, frame));
            for (int i = 0; i < 48; i++) {
                // All 48 outputs point along the flow. The direction facing downwind (local 1)
                // gets 0.44 of force and the upwind one gets 1.0; cs, sn and output need 48
                // entries.
                float local = cs[i] * x + sn[i] * y;
                output[i] = flow * (force * (0.72f - 0.28f * local));
            }
        }
    }

    internal sealed class ContactEnvelope {
        readonly V[] before = new V[Cloth.Count], speed = new V[Cloth.Count];
        /// <summary>
        /// Must run before Accept, which compares against these copies and restores them. Both
        /// arrays need at least 648 entries.
        /// </summary>
        internal void Snapshot(V[] positions, V[] velocities) {
            Array.Copy(positions, before, Cloth.Count); Array.Copy(velocities, speed, Cloth.Count);
        }
        // Throws on non-finite results; rolls impossible ones back to the snapshot.
        internal bool Accept(V[] p, V[] v, float radius, float segment, bool grounded) {
            bool ok = true;
            // Largest per-step move of any node: radius 2 gives 2.62 on the ground and 1.48 in the
            // air.
            float maxFrame = 0.38f + radius * (grounded ? 1.12f : 0.55f);
            float maxFrame2 = maxFrame * maxFrame;
            float worst = segment * 8f * 1.08f
                + radius * 2.15f + 0.25f;
            float worst2 = worst * worst;
            for (int i = 0; i < Cloth.Count; i++) {
                float pd = p[i].Sq, vd = v[i].Sq;
                // Non-finite values throw before any rollback, leaving p and v as they are.
                if (!(pd >= 0) || !(pd < float.PositiveInfinity) || !(vd >= 0) || !(vd < float.PositiveInfinity))
                    throw new ArithmeticException("non-finite contact pose");
                // A node beyond the overall limit fails only if it also sits farther out than in
                // the snapshot.
                if ((p[i] - before[i]).Sq > maxFrame2 || (pd > worst2 && pd > before[i].Sq + 0.05f))
                    ok = false;
            }
            float stride = 0.12f + radius * 0.12f;
            // Along each of 24 lines, a node's distance from the origin and its spacing to the
            // previous node are bounded by multiples of segment. A breach counts only when it also
            // exceeds the snapshot's value by more than stride squared.
            for (int a = 0; ok && a < 24; a++) for (int s = 0; s <= 7; s++) {
                int i = Cloth.Link(a, s);
                float maxAt = segment * (s + 1) * 1.26f + stride;
                if (p[i].Sq > maxAt * maxAt && p[i].Sq > before[i].Sq + stride * stride)
                    ok = false;
                if (s == 0) continue;
                int m = Cloth.Link(a, s - 1);
                float allowed = segment * 1.55f + stride;
                float dist2 = (p[i] - p[m]).Sq;
                if (dist2 > allowed * allowed && dist2 > (before[i] - before[m]).Sq + stride * stride)
                    ok = false;
                if (!ok) break;
            }
            // Rejected steps restore both positions and velocities from the snapshot.
            if (!ok) { Array.Copy(before, p, Cloth.Count); Array.Copy(speed, v, Cloth.Count); }
            return ok;
        }
    }

}
