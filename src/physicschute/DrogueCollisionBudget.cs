/*
 * Caps collision work per simulation tick. The budget opens a new epoch whenever the frame number
 * or the fixed time changes, limits how many chutes may enter per epoch, and gives each one a
 * slice carrying the epoch token and a per-chute allowance. Charging a slice checks its own
 * allowance first and then the shared scene total, and any breach throws. The deferred counter
 * separately caps accumulated impulse and the number of additions.
 */
using System;

namespace physicschute
{
    internal sealed class DrogueWorkBudget
    {
        private readonly int maxChutes, perChute, perScene;
        private int epoch, frame, entered, spent;
        private float fixedTime;
        private bool have;
        internal DrogueWorkBudget(int n, int one, int all)
        { maxChutes = n; perChute = one; perScene = all; }
        internal DrogueWorkSlice Enter(int f, float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time)) throw new InvalidOperationException("drogue-fallback/non-finite scheduler time");
            // Keying on both frame and fixed time gives each fixed step within one frame its own
            // fresh counts.
            if (!have || f != frame || time != fixedTime) { have = true; epoch++; frame = f; fixedTime = time; entered = spent = 0; }
            if (entered >= maxChutes) throw new InvalidOperationException("drogue-fallback/scene active drogue budget");
            entered++;
            return new DrogueWorkSlice(this, epoch, perChute);
        }
        internal void Charge(int token, int units)
        {
            // A token from an earlier epoch is refused, so slices stop working after the tick they
            // were issued in.
            if (token != epoch || units <= 0 || units > perScene - spent)
                throw new InvalidOperationException("drogue-fallback/scene collision query budget");
            spent += units;
        }
    }

    internal struct DrogueWorkSlice
    {
        private readonly DrogueWorkBudget budget;
        private readonly int token;
        private int remaining;
        internal DrogueWorkSlice(DrogueWorkBudget b, int e, int n)
        { budget = b; token = e; remaining = n; }
        internal void Charge(int units)
        {
            // A default slice has no budget and charges nothing.
            if (budget == null) return;
            if (units <= 0 || units > remaining)
                throw new InvalidOperationException("drogue-fallback/individual collision query budget");
            budget.Charge(token, units);
            // Because this is a struct, each copy of a slice keeps its own remaining count.
            remaining -= units;
        }
    }

    internal struct DrogueDeferredCounter
    {
        internal const int Maximum = 256;
        internal float Total { get; private set; }
        internal int Count { get; private set; }
        internal void Add(float f)
        {
            // The negated comparisons also reject NaN, and the running total may not pass 0.1502.
            if (!(f >= 0f && f <= 0.1502f) || !(Total + f <= 0.1502f) || Count >= Maximum)
                throw new InvalidOperationException("drogue-fallback/invalid or excessive pending impulse");
            Total += f;
            Count++;
        }
    }
}
