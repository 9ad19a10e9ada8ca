/*
 * Turns descent state into a braking command and chooses the cloth simulation mode for a parachute
 * from its deployment stage. DescentFlare keeps state from tick to tick. It estimates the vertical
 * acceleration that neither gravity nor its own last command explains, then slews its output
 * toward a command shaped by height, sink rate and a target speed. FlightContinuity remembers
 * whether the canopy was ever simulated or committed as main, so contact and later stages keep the
 * cloth instead of removing it.
 */
using System;
using UnityEngine;

namespace physicschute {
    internal sealed class DescentFlare {
        float command, previous, ambient;
        bool have;
        static float Sat(float x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }
        static float Smooth(float x) { x = Sat(x); return x * x * (3 - 2 * x); }
        /// <summary>
        /// Returns 0 if any input is zero, negative or NaN. Example: radius 2, area 0.5 and rho 1.2
        /// give π·4·0.83·0.5·1.2 ≈ 6.26; area saturates at 1 and density at 3.
        /// </summary>
        public static float Capacity(float radius, float area, float rho) {
            if (!(radius > 0) || !(rho > 0) || !(area > 0)) return 0;
            return (float)Math.PI * radius * radius * 0.83f * Sat(area) * Math.Min(rho, 3f);
        }
        public static float Share(float total, float individual, float all) { return !(all > 0) ? 0 : total * individual / all; }
        public float Tick(float dt, float height, float down, float g, float cap, bool enabled, float target) {
            // Any invalid input, or a sink of 0.35 or less, clears the estimate so the next valid
            // tick starts fresh.
            if (!enabled || !(dt > 0) || !(g > 0) || !(height >= 0) || !(cap > 0) || !(down > 0.35f)) {
                command = 0; have = false; ambient = 0; return 0;
            }
            dt = Math.Min(0.08f, dt);
            target = Math.Max(1f, Math.Min(3f, target));
            if (have) {
                // This is the acceleration left after gravity, the measured change in sink speed
                // and the last command. It is bounded to −0.4g..2g and smoothed with a 1/3 s time
                // constant.
                float implied = g - (down - previous) / dt - command;
                float bounded = Math.Max(-g * 0.4f, Math.Min(2 * g, implied));
                ambient += (bounded - ambient) * (1 - (float)Math.Exp(-dt * 3f));
            }
            have = true; previous = down;
            // Example: down 10 and target 2 give kHeight 56 + 96/7 ≈ 69.7. lock0 is 0 at that
            // height and reaches 1 about 37.6 below it.
            float kHeight = 56f + Math.Max(0f, down * down - target * target) / 7f;
            float lock0 = Smooth((kHeight - height) / Math.Max(20f, kHeight * 0.54f));
            // Sink speed allowed at this height: at 22 or lower it equals target, and at 32 with
            // target 2 it is √40 ≈ 6.3.
            float kickOff = (float)Math.Sqrt(target * target + 3.6f * Math.Max(0f, height - 22f));
            float raw = (g - ambient + 0.95f * (down - kickOff));
            raw = raw * lock0 * Smooth((down - 0.35f) / 1f);
            raw = Math.Max(0f, Math.Min(cap, Math.Min(g + 12f, raw)));
            // The command moves at most 13 per second toward raw.
            float rate = 13f * dt;
            command += Math.Max(-rate, Math.Min(rate, raw - command));
            return Math.Min(cap, command);
        }
    }

    internal struct FlightDecision {
        public readonly ClothMode Mode;
        public FlightDecision(ClothMode mode) { Mode = mode; }
    }

    internal sealed class FlightContinuity {
        float activeGrace; bool simulated;
        public bool MainCommitted { get; private set; }
        public void Restore(bool committed) { MainCommitted = committed; simulated = committed; activeGrace = 0f; }
        /// <summary>
        /// Cut or Stowed forgets all state. Otherwise contact keeps simulated cloth on the ground,
        /// and in Active the cloth survives only 0.46 s of grace counted since the last Full or
        /// Semi tick.
        /// </summary>
        public FlightDecision Tick(FlightStage stage, bool suspended, bool surface, float dt) {
            if (stage == FlightStage.Cut || stage == FlightStage.Stowed) {
                Restore(false);
                return new FlightDecision(stage == FlightStage.Cut && surface ? ClothMode.Ground : ClothMode.Remove);
            }
            if (surface && (simulated || stage == FlightStage.Full || stage == FlightStage.Semi)) {
                return new FlightDecision(ClothMode.Ground);
            }
            if (stage == FlightStage.Full) { MainCommitted = true; simulated = true; activeGrace = 0f; }
            if (stage == FlightStage.Semi) { simulated = true; activeGrace = 0f; }
            if (suspended) return new FlightDecision(simulated ? ClothMode.Hold : ClothMode.Remove);
            if (stage == FlightStage.Active) {
                activeGrace += Math.Max(0f, Math.Min(0.08f, dt));
                if (!simulated || activeGrace > 0.46f) { Restore(false); return new FlightDecision(ClothMode.Remove); }
                return new FlightDecision(MainCommitted ? ClothMode.Full : ClothMode.Reefed);
            }
            return new FlightDecision(MainCommitted ? ClothMode.Full : ClothMode.Reefed);
        }
        /// <summary>
        /// Takes the square root of the stock ratio when it lies in (0, 1], else 0.32, clamped to
        /// 0.35–0.54 for drogues or 0.30–0.45 otherwise. Ratio 0.16 gives 0.4; ratio 0.04 gives
        /// 0.2, raised to 0.30.
        /// </summary>
        internal static float ReefRadius(float stockRatio, bool drogue) {
            float requested = stockRatio > 0 && stockRatio <= 1
                ? (float)Math.Sqrt(stockRatio) : 0.32f;
            float durable = drogue ? 0.54f : 0.45f;
            return Math.Min(durable,
                Math.Max(drogue ? 0.35f : 0.30f, requested));
        }
    }
}
