/*
 * Turns a flight stage plus suspended and ground flags into a cloth display mode on each Tick.
 * Between calls it keeps two flags: whether the canopy is live, and whether it was ever committed
 * to full deployment. Stowed and Cut clear both flags, Full sets both, and Semi sets only live.
 * While the stage is Active, the live state expires after roughly 0.32 s of clamped frame time.
 */
using System;

namespace physicschute
{
    internal sealed class DrogueRoute
    {
        const float MaximumArmedAge = 0.32f;
        private bool live;
        private float armedAge;
        internal bool Committed { get; private set; }
        /// <summary>
        /// An exact, case-sensitive match on either of the two names.
        /// </summary>
        public static bool IsDrogue(string name)
        {
            return name == "radialDrogue" || name == "parachuteDrogue";
        }
        internal void Restore(bool committed)
        {
            Committed = committed;
            live = committed;
            armedAge = 0f;
        }
        internal ClothMode Tick(FlightStage stage, bool suspended, bool ground, float dt)
        {
            if (stage == FlightStage.Stowed)
            {
                Restore(false);
                return ClothMode.Remove;
            }
            if (stage == FlightStage.Cut)
            {
                Restore(false);
                return ground ? ClothMode.Ground : ClothMode.Remove;
            }
            if (stage == FlightStage.Full)
            {
                Committed = true;
                live = true;
                armedAge = 0f;
            }
            else if (stage == FlightStage.Semi) { live = true; armedAge = 0f; }
            // The checks run in order, so ground beats suspended and suspended beats the Active
            // timeout; a grounded or suspended live canopy therefore never ages.
            if (ground && live) return ClothMode.Ground;
            if (suspended) return live ? ClothMode.Hold : ClothMode.Remove;
            if (!live) return ClothMode.Remove;
            if (stage == FlightStage.Active)
            {
                // A negative dt cannot wind the age back, and one long frame adds at most 0.08.
                armedAge += Math.Max(0f, Math.Min(0.08f, dt));
                if (armedAge > MaximumArmedAge) { Restore(false); return ClothMode.Remove; }
            }
            return Committed ? ClothMode.Full : ClothMode.Reefed;
        }
    }
}
