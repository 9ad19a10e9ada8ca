/*
 * Prepares wind input for the cloth and logs diagnostics. Lateral reduces a wind vector to its
 * horizontal part, scaled by how much of it the relative flow covers. WindContinuity holds its
 * last finite sample through non-finite input and for a short window after a boundary, so the
 * solver never sees a step jump. FlightTelemetry assembles one log line of part, vessel,
 * atmosphere and solver values, swallowing any exception so diagnostics cannot stop the caller.
 */
using System;
using UnityEngine;

namespace physicschute {
    internal static class WindSlip {
        /// <summary>
        /// The horizontal wind component, scaled by how far the relative flow
        /// agrees with it.  Still air contributes nothing.
        /// </summary>
        internal static V Lateral(V wind, V relativeFlow, V worldUp) {
            V up = worldUp.Unit(new V(0, 1, 0));
            V horizontal = wind - up * V.Dot(wind, up);
            // Dividing the dot product by the squared horizontal speed gives the flow's projection
            // as a fraction of the wind.
            float speedSquared = horizontal.Sq;
            // Rejects horizontal wind under 0.01 in magnitude and huge or NaN vectors.
            if (!(speedSquared > 0.0001f) || !(speedSquared < 1e8f) || !(relativeFlow.Sq < 1e12f)) {
                return new V();
            }
            // Example: wind (4,0,0) and flow (2,0,0) give 8/16 = 0.5 and return (2,0,0). Flow
            // (10,0,0) caps at 1, and opposing flow returns zero.
            float alignment = V.Dot(relativeFlow, horizontal) / speedSquared;
            if (!(alignment > 0f)) {
                return new V();
            }
            return horizontal * (alignment < 1f ? alignment : 1f);
        }
    }

    internal sealed class WindContinuity {
        V last;
        bool have;
        // On a boundary, hold the previous finite sample for 0.13 s of solver
        // time so a one-step jump never excites the cloth.
        float quarantine;
        public V Sample(V raw, float dt, bool boundary) {
            // Re-arms on every boundary tick, but only once a sample is stored, so the first
            // sample after Reset passes straight through.
            if (boundary && have) quarantine = 0.13f;
            // Rejected samples neither replace last nor count down the hold.
            if (!(raw.Sq < 1e12f)) { return have ? last : new V(); }
            if (quarantine > 0f && have) {
                // With 0.02 s steps, 0.13 s holds seven ticks and the eighth accepts raw.
                quarantine = Math.Max(0f, quarantine - Math.Max(0f, Math.Min(dt, 0.08f)));
                return last;
            }
            last = raw; have = true;
            return last;
        }
        public void Reset() { have = false; quarantine = 0f; last = new V(); }
    }

    internal static class FlightTelemetry {
        static readonly System.Globalization.CultureInfo Invariant =
            System.Globalization.CultureInfo.InvariantCulture;
        static string F(double value) {
            // Up to three decimals in invariant culture, n/a for NaN or infinity.
            return !LandingAltitude.Finite(value) ? "n/a" : value.ToString("0.###", Invariant);
        }
        internal static void Snapshot(Part part, ModuleParachute stock, IChutePhysics cloth, string reason) {
            try {
                if (!part || !stock) return;
                Vessel v = part.vessel; if (!v) return;
                Vector3 up = ((Vector3)v.upAxis).normalized; Vector3 vel = (Vector3)v.srf_velocity;
                double alt = v.altitude, ground = v.terrainAltitude, radar = v.heightFromTerrain;
                // An unresolved height comes back as −1 and is logged as n/a.
                float terrain = LandingAltitude.Resolve(alt, ground, radar, v.mainBody && v.mainBody.ocean, v.LandedOrSplashed);
                // Positive when descending; NaN when the up axis is degenerate.
                float down = up.sqrMagnitude > 0.5f ? -Vector3.Dot(vel, up) : float.NaN;
                Rigidbody body = part.Rigidbody;
                // The drogue solver is checked first; other solver types log n/a for the
                // solver-specific fields.
                Cloth fabric = cloth as Cloth; DrogueSolver drogue = cloth as DrogueSolver;
                Debug.Log("[physicschute] flight " + reason + " version=0.3.9"
                    + " part=" + part.name + " id=" + part.flightID + " stage=" + stock.deploymentState
                    + " situation=" + v.situation + " AGL=" + F(terrain >= 0 ? terrain : float.NaN)
                    + " ASL=" + F(alt) + " radar=" + F(radar) + " terrainASL=" + F(ground)
                    + " down=" + F(down) + " surfaceSpeed=" + F(vel.magnitude)
                    + " density=" + F(v.atmDensity) + " deploySetting=" + F(stock.deployAltitude)
                    + " lines=" + F(cloth == null ? float.NaN : cloth.Lines)
                    + " fill=" + F(cloth == null ? float.NaN : cloth.Fill)
                    + " area=" + F(cloth == null ? float.NaN : cloth.Area)
                    + " relaxed=" + F(cloth == null ? float.NaN : cloth.Relaxed)
                    + " solver=" + (drogue != null ? "drogue-038" : "main-or-none")
                    + " paid=" + F(drogue != null ? drogue.PaidMaterialFill
                        : fabric == null ? float.NaN : fabric.PaidMaterialFill)
                    + " cordRest=" + F(drogue != null ? drogue.PaidSpan
                        : fabric == null ? float.NaN : fabric.CableSegmentLength)
                    + " clothRest=" + F(fabric == null ? float.NaN : fabric.FabricRestMeasure)
                    + " vesselPacked=" + v.packed + " partPacked=" + part.packed
                    + " rbKinematic=" + (body && body.isKinematic)
                    + " dt=" + F(Time.fixedDeltaTime) + " timeScale=" + F(Time.timeScale)
                    + " warpRate=" + F(TimeWarp.CurrentRate));
            } catch (Exception) { }
        }
    }
}
