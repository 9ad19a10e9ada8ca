/*
 * Keeps landing state that outlasts one physics step and resolves landing height. GroundSleep
 * counts ground time up to 30 s. GroundAnchor stores a point as latitude, longitude and
 * altitude on one celestial body, turns it back into a world position plus the body's rotation
 * since capture, and saves or loads it as a pipe-separated text record. LandingAltitude arbitrates
 * between radar and sea-minus-terrain heights, and LineCoverage widens thin line radii toward
 * pixel size.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace physicschute {
    internal struct GroundSleep {
        internal const float Duration = 30f;
        double elapsed;
        public float Elapsed { get { return (float)elapsed; } }
        public bool Sleeping { get { return elapsed >= Duration; } }
        public void Advance(float dt) {
            // Steps that are not positive, are NaN or are longer than 0.08 s are ignored, as is
            // any step once asleep.
            if (!(dt > 0f) || dt > 0.08001f || Sleeping) return;
            elapsed += dt;
            // Snaps small floating shortfalls onto Duration so Sleeping becomes true exactly.
            if (elapsed >= Duration - 0.00002) elapsed = Duration;
        }
        /// <summary>
        /// Saved values outside 0–30 restart the timer at 0.
        /// </summary>
        public void Restore(float t) { elapsed = t >= 0f && t <= Duration ? t : 0f; }
        public void Reset() { elapsed = 0; }
    }

    internal sealed class GroundAnchor {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        CelestialBody referenceBody;
        double lat, lon, asl;
        Quaternion captureRotation;
        public bool Capture(CelestialBody body, Vector3 world) {
            // Clearing first means a failed capture leaves no anchor.
            Reset();
            return body && Set(body, body.GetLatitude((Vector3d)world, false),
                body.GetLongitude((Vector3d)world, false), body.GetAltitude((Vector3d)world));
        }
        bool Set(CelestialBody body, double latitude, double longitude, double height) {
            if (!(Math.Abs(latitude) <= 90.001) || !(Math.Abs(longitude) <= 360.001)
                    || !(Math.Abs(height) < 1e9)) return false;
            lat = latitude; lon = longitude; asl = height;
            referenceBody = body;
            // Kept so TryGet can report how far the body has rotated since capture.
            captureRotation = body.transform.rotation;
            return true;
        }
        public bool TryGet(CelestialBody body, out Vector3 world, out Quaternion rotation) {
            world = Vector3.zero; rotation = Quaternion.identity;
            // Only the capturing body can resolve the anchor.
            if (!body || body != referenceBody) return false;
            world = (Vector3)body.GetWorldSurfacePosition(lat, lon, asl);
            rotation = body.transform.rotation * Quaternion.Inverse(captureRotation);
            // Fails on huge or non-finite positions.
            return world.sqrMagnitude < 1e16f;
        }
        public string Write() {
            if (!referenceBody) return null;
            // Round-trip R formatting in invariant culture lets Read restore the exact doubles
            // from name|lat|lon|asl.
            return referenceBody.bodyName + "|" + lat.ToString("R", Inv) + "|"
                + lon.ToString("R", Inv) + "|" + asl.ToString("R", Inv);
        }
        public bool Read(CelestialBody body, string saved) {
            Reset();
            // Any rejected record leaves the anchor empty. That covers records over 180
            // characters, records without exactly four fields and records naming a different body.
            if (!body || string.IsNullOrEmpty(saved) || saved.Length > 180) return false;
            string[] parts = saved.Split('|');
            double latitude, longitude, height;
            return parts.Length == 4 && parts[0] == body.bodyName
                && double.TryParse(parts[1], NumberStyles.Float,
                    Inv, out latitude)
                && double.TryParse(parts[2], NumberStyles.Float,
                    Inv, out longitude)
                && double.TryParse(parts[3], NumberStyles.Float,
                    Inv, out height)
                && Set(body, latitude, longitude, height);
        }
        public void Reset() { referenceBody = null; }
    }
    internal static class LandingAltitude {
        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        // Height above ground: a plausible radar reading first, otherwise ASL
        // minus terrain altitude.  Over submerged terrain the result never
        // exceeds the altitude above sea level.  Returns -1 when nothing is usable.
        internal static float Resolve(double sea, double terrain, double radar,
                bool ocean, bool resting = false) {
            bool s = Finite(sea), t = Finite(terrain);
            double gap = s & t ? sea - terrain : double.NaN, f = float.MaxValue;
            bool g = Finite(gap) && gap >= -2 && gap <= f;
            bool r = Finite(radar) && radar >= 0 && radar <= f;
            // A zero radar reading in flight is trusted only close to the terrain;
            // radar far above, or in flight far below, the terrain gap is dropped.
            if (r && radar == 0 && !resting && (!g || gap > 4)) r = false;
            // Example: sea 120 and terrain 100 give gap 20. Radar 50 is kept, but radar 60 exceeds
            // max(35, 9) + 20 = 55, so the result falls back to 20.
            if (r && g && radar > Math.Max(35, gap * 0.45) + Math.Max(0, gap)) r = false;
            if (r && g && !resting && gap > 80 && radar < gap * 0.15) r = false;
            double best = r ? radar : g ? Math.Max(0, gap) : double.NaN;
            // Over ocean with terrain below sea level, clamp to the sea-level altitude.
            if (ocean && s && t && terrain < 0 && sea >= -2 && sea <= f)
                best = Finite(best) ? Math.Min(best, Math.Max(0, sea)) : Math.Max(0, sea);
            return Finite(best) ? (float)best : -1f;
        }
    }
    internal static class LineCoverage {
        internal static float Radius(float physical, float worldPerPixel, float payout) {
            // Zero, negative or NaN size or payout gives 0.
            if (!(physical > 0 && payout > 0)) return 0f;
            float stable = physical;
            if (worldPerPixel > 0 && worldPerPixel < float.PositiveInfinity) {
                // Widen thin lines toward the pixel scale, at most three times
                // the physical radius.
                stable = Math.Max(stable, Math.Min(physical * 3f, worldPerPixel * 0.78f));
            }
            // Example: physical 0.01 at 0.05 per pixel widens to min(0.03, 0.039) = 0.03, and
            // payout 0.5 halves it to 0.015; payout above 1 counts as 1.
            return stable * Math.Min(1f, payout);
        }
    }
}
