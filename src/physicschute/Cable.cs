/*
 * Computes how a correction at fraction t along a cable segment is weighted between its two ends,
 * and caps force to a per-mass budget.
 */
using System;
using UnityEngine;

namespace physicschute
{
    internal struct CableContactWeights
    {
        public readonly float A, B, InvMass;
        internal CableContactWeights(float a, float b, float invMass)
        {
            A = a; B = b; InvMass = invMass;
        }
    }

    internal static class CableContactMath
    {
        // Rejects t outside [0, 1] (including NaN) and near-zero denominators
        // before they can reach a division.
        public static bool Weights(float t, bool pinnedA, out CableContactWeights w)
        {
            if (!(t >= 0f) || !(t <= 1f)) { w = default(CableContactWeights); return false; }
            // A pinned end A takes no weight. Unpinned at t = 0.5, a = b = 0.5, so the denominator
            // is 0.5 and the weights are 1, 1 with InvMass 2.
            float a = pinnedA ? 0f : 1f - t;
            float b = t;
            float denominator = a * a + b * b;
            // With A pinned and t = 0.1, the denominator is 0.01 and is rejected.
            if (denominator < 0.02f) { w = default(CableContactWeights); return false; }
            w = new CableContactWeights(a / denominator, b / denominator, 1f / denominator);
            return true;
        }

        public static float Budget(float available, float mass, float used)
        {
            // Clamped to [0, available], and never above 9% of mass minus what is already used.
            return Math.Max(0f, Math.Min(available, mass * 0.09f - used));
        }
    }
}
