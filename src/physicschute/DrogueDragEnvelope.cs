/*
 * Eases a drag-area value toward each measured sample at a limited rate and splits it into stowed,
 * semi and deployed weights that sum to one. Reset seeds the value. Any out-of-range or NaN input
 * throws instead of being clamped.
 */
using System;

namespace physicschute
{
    internal sealed class DrogueDragEnvelope
    {
        private float area;
        internal void Reset(float a)
        {
            if (!(a >= 0f && a <= 1f)) throw new InvalidOperationException("drogue-fallback/non-finite drag initialization");
            area = a;
        }

        internal void Weights(float measured, float reef, bool authorizeFull,
            bool groundCut, float dt, out float stowed, out float semi, out float deployed)
        {
            if (!(measured >= 0f && measured <= 1f) || !(reef >= 0.08f && reef <= 0.6f) ||
                !(dt >= 0f && dt <= 0.0801f))
                throw new InvalidOperationException("drogue-fallback/non-finite or invalid drag input");
            if (groundCut)
            {
                area = 0f;
                stowed = 1f;
                semi = deployed = 0f;
                return;
            }
            // The area rises by at most 3.8·dt and falls by at most 4·dt per call; for example,
            // going from 0 toward 1 with dt 0.05 the area becomes 0.19.
            area = Math.Max(0f, Math.Min(1f, area + Math.Max(-dt * 4f, Math.Min(dt * 3.8f, measured - area))));
            float reefed = reef * reef;
            // The threshold is reef squared: with reef 0.3 (threshold 0.09) and area 0.19 this
            // gives stowed 0, deployed about 0.11 and semi about 0.89, and deployed stays 0 unless
            // authorizeFull.
            stowed = Math.Max(0f, 1f - (area / reefed));
            deployed = authorizeFull ? Math.Max(0f, (area - reefed) / (1f - reefed)) : 0f;
            semi = 1f - stowed - deployed;
            if (semi < 0f)
            {
                semi = 0f;
                deployed = 1f - stowed;
            }
        }
    }
}
