/*
 * Simulates a canopy of 10 rings of 48 nodes plus 24 cords of 7 nodes, and moves it through staged
 * timers. EjectAge runs while the canopy is packed up to 0.57, then Lines pays out, and once the
 * lines are full inflationTimer gates how far Fill may rise. Step splits its dt into substeps of
 * at most about 0.01 s. Each substep calls Advance, which smooths pressure, advances the timers,
 * eases Fill, rebuilds the target shape in Profile, integrates and applies constraints; contact
 * and ground handling follow. After all substeps, Area eases toward Projected. The Restore methods
 * rebuild the pose from saved values, and Weights turns Area into blend weights.
 */
using System;

namespace physicschute
{
    internal sealed class DrogueSolver : IChutePhysics, ILandedPose
    {
        /// <summary>
        /// K = N + C·J (480 + 168). Canopy nodes fill indices 0..N-1 ring by ring as ring·S + s,
        /// and Advance decodes the later indices as cord nodes in blocks of J.
        /// </summary>
        const int S = 48, R = 10, N = 480, C = 24, J = 7, K = 648; readonly float phase;
        /// <summary>
        /// prev is captured at the start of Step, old at the start of each substep (for velocities
        /// and swept contact), and target holds the shape Profile builds.
        /// </summary>
        private readonly V[] p = new V[K], prev = new V[K], old = new V[K], v = new V[K], target = new V[K];
        private readonly V[] anchor = new V[C];
        private readonly float[] shade = new float[S], cs = new float[S], sn = new float[S];
        private readonly float[] ring = new float[R], axial = new float[R];
        private readonly float[] azimuth = new float[R], along = new float[R], shear = new float[R];
        private readonly float[] ai = new float[R], ao = new float[R];
        private readonly V[] radial = new V[S], drift = new V[S];
        private static readonly V Up = new V(0f, 1f, 0f);
        private static readonly V X = new V(1f, 0f, 0f);
        private static readonly V Z = new V(0f, 0f, 1f);
        /// <summary>
        /// q smooths 0.5·density·flow.Sq. haveQ makes the first sample seed q directly. segment is
        /// each cord segment's rest length, set to depth/(J+1).
        /// </summary>
        readonly SectorFlow sectors; V frame, axis; float q, inflationTimer, clock, openTime, segment, housingAge; bool haveQ;
        ContactEnvelope envelope;
        /// <summary>
        /// A negative value means unset; a value of 0 or more replaces full/Reef as the requested
        /// fill in Advance.
        /// </summary>
        internal float ExternalFill = -1f;
        V[] ILandedPose.Velocities { get { return v; } }
        float ILandedPose.Settled { set { Relaxed = value; } }
        public V[] P { get { return p; } } public V[] Prev { get { return prev; } } public float[] Shade { get { return shade; } }
        public float Radius { get; private set; } public float Reef { get; private set; } public V Axis { get { return axis; } }
        public V EjectionAxis { get; set; } public V MountSide { get; set; }
        public float EjectAge { get; private set; } public float Fill { get; private set; } public float Lines { get; private set; }
        public float Area { get; private set; } public float Relaxed { get; private set; }
        /// <summary>
        /// EjectAge never exceeds 0.57 (Advance caps it, RestorePose clamps it), so the canopy
        /// stops being packed exactly when ejection finishes.
        /// </summary>
        public bool LidReleased { get { return EjectAge >= 0.09f; } } public bool PayloadVisible { get { return EjectAge >= 0.26f; } }
        public bool IsPacked { get { return EjectAge < 0.57f; } } public bool TiesReleased { get { return inflationTimer >= 0.015f; } }
        public float TiesElapsed { get { return TiesReleased ? openTime : -1f; } }
        public float LidElapsed { get { return LidReleased ? housingAge : -1f; } }
        public V Anchor(int rope) { return anchor[rope]; }
        public float PaidSpan { get { return segment; } }
        public int RejectedContactSteps { get; private set; }
        public float PaidMaterialFill { get; private set; }
        static float Clamp(float x, float lo, float hi) { return Math.Max(lo, Math.Min(hi, x)); }
        static float Sat(float x) { return Clamp(x, 0f, 1f); }
        /// <summary>
        /// Smoothstep on the clamped input: Ramp(0.25) = 0.15625 and Ramp(0.5) = 0.5.
        /// </summary>
        static float Ramp(float x) { x = Sat(x); return x * x * (3f - 2f * x); }
        static float Decay(float x) { return (float)Math.Exp(-x); }
        static bool Valid(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
        static bool Valid(V a) { return Valid(a.Sq); }
        public DrogueSolver(float radius, float reef, uint seed, V launchAxis, float line, float fill) : this(radius, reef, seed, launchAxis, line, fill, false) { }
        internal DrogueSolver(float radius, float reef, uint seed, V launchAxis, float line, float fill, bool nativeSize)
        {
            if (!Valid(radius) || !Valid(reef) || !Valid(launchAxis) || !Valid(line) || !Valid(fill)) throw new ArgumentException("Invalid drogue initialization");
            Radius = Clamp(radius, nativeSize ? 0.25f : 0.75f,
                nativeSize ? 65f : 20f);
            Reef = Clamp(reef, nativeSize ? 0.005f : 0.08f, nativeSize ? 0.999f : 0.6f); Lines = Sat(line); Fill = Sat(fill); PaidMaterialFill = Fill;
            // Any nonzero lines or fill starts the solver past ejection. Fully paid lines with
            // some fill also push the timers past their ramps, so a mid-flight solver does not
            // replay the opening.
            EjectAge = Lines > 0f || Fill > 0f ? 0.57f : 0f; if (Lines >= 1f && Fill > 0f) { inflationTimer = 1f; openTime = 3f; housingAge = 3f; }
            // The cross product uses Z instead of Up when the axis is near vertical (|y| ≥ 0.8),
            // which avoids a near-zero result.
            axis = launchAxis.Unit(Up); EjectionAxis = axis; frame = V.Cross(axis, Math.Abs(axis.y) < 0.8f ? Up : Z).Unit(X);
            // phase spans 0 to 996·0.006302 ≈ 6.28.
            MountSide = frame; phase = (seed % 997u) * 0.006302f;
            sectors = new SectorFlow(phase, Fill, true, seed, Radius);
            for (int s = 0; s < S; s++) { double a = 2.0 * Math.PI * s / S; cs[s] = (float)Math.Cos(a); sn[s] = (float)Math.Sin(a); }
            // Positions start on the target shape with prev equal to them, and Area is measured
            // from that pose.
            Profile(true, 0f, true); Array.Copy(target, p, K); Array.Copy(p, prev, K); Area = Projected();
        }
        /// <summary>
        /// With resize set, this also recomputes segment and all the ring rest lengths. seedCords
        /// forces cord targets to be written even when the lines are fully paid.
        /// </summary>
        void Profile(bool resize, float excitation, bool seedCords = false)
        {
            // lid stays 0 until EjectAge 0.26 and reaches 1 at 0.57.
            float lid = Ramp((EjectAge - 0.26f) / 0.31f);
            float packed = Radius * 0.34f;
            V lowAxis = EjectionAxis.Unit(axis); float together = Ramp(Lines / 0.62f);
            V tubeAxis = lowAxis * (1f - together) + axis * together;
            // When the ejection and flight axes are nearly opposite, a sideways bump (peak 0.3 at
            // together = 0.5) keeps the blend away from zero length.
            if (V.Dot(lowAxis, axis) < -0.8f)
                tubeAxis += frame * (together * (1f - together) * 1.2f);
            // This re-orthogonalises frame against the tube axis and falls back to a fresh
            // perpendicular if it degenerates.
            tubeAxis = tubeAxis.Unit(axis); frame -= tubeAxis * V.Dot(frame, tubeAxis);
            frame = frame.Unit(V.Cross(tubeAxis, Math.Abs(tubeAxis.y) < 0.8f ? Up : Z).Unit(X));
            V e = V.Cross(tubeAxis, frame);
            V m = MountSide.Unit(frame) * 0.052f;
            // The mouth goes from 4.7% of Radius at Fill 0 to the full Radius at Fill 1.
            float mouth = Radius * (0.047f + 0.953f * Fill);
            float depth = IsPacked ? packed * lid : packed + (Radius * 2.34f - packed) * Lines;
            if (resize) segment = depth / (J + 1);
            // The mouth sits so that its edge lies about depth from the origin; this is zero when
            // the mouth is wider than depth.
            float z = (float)Math.Sqrt(Math.Max(0f, depth * depth - mouth * mouth)) * 0.986f;
            float pulse = clock * (9.5f + 3f * excitation) + phase;
            for (int s = 0; s < S; s++) radial[s] = frame * cs[s] + e * sn[s];
            for (int row = 0; row < R; row++)
            {
                // t runs from 0 at the inner ring to 1 at the skirt ring, and r runs from 0.11 to
                // 1.
                float t = row / (float)(R - 1), r = 0.11f + 0.89f * t;
                // The bulge follows a quarter ellipse: largest at the inner ring and zero at the
                // last ring.
                float front = (0.22f + 0.46f * Fill) * (float)Math.Sqrt(1f - t * t);
                float ringRadius = mouth * r, pathDepth = z + Radius * front * (0.17f + 0.83f * Fill);
                if (resize)
                {
                    // Rest lengths are captured only on resize. azimuth is the neighbour spacing
                    // around a ring and scales with ring radius; ai and ao are the nominal values
                    // used by AreaLink.
                    ring[row] = ringRadius; axial[row] = pathDepth; azimuth[row] = ringRadius * 0.13080625f; if (row > 0)
                    {
                        float dr = ringRadius - ring[row - 1], da = pathDepth - axial[row - 1], d = dr * dr + da * da;
                        along[row] = (float)Math.Sqrt(d); shear[row] = (float)Math.Sqrt(d + azimuth[row] * azimuth[row - 1]);
                        float l = (float)Math.Sqrt(da * da + dr * dr * 0.9957224f); ai[row] = azimuth[row - 1] * l; ao[row] = azimuth[row] * l;
                    }
                }
                // With zero excitation there is no sway; otherwise each ring sways with a phase
                // lag of t·1.25.
                float q = pulse - t * 1.25f; V angular = excitation <= 0f ? default(V) :
                    (frame * (float)Math.Sin(q) + e * (0.57f * (float)Math.Cos(q * 0.86f))) * (Radius * 0.16f * excitation);
                V position = tubeAxis * pathDepth + angular;
                for (int s = 0; s < S; s++)
                {
                    // The sector edge term is scaled by r², so inner rings barely lobe.
                    float side = sectors.Edge[s] * (r * r); ref V y = ref target[row * S + s]; ref V rr = ref radial[s];
                    float lobed = ringRadius * (1f - 0.09f * Sat(shade[s]) * excitation + side);
                    float sideWidth = 0.48f * ringRadius * side;
                    y.x = position.x + rr.x * lobed - tubeAxis.x * sideWidth; y.y = position.y + rr.y * lobed - tubeAxis.y * sideWidth; y.z = position.z + rr.z * lobed - tubeAxis.z * sideWidth;
                }
            }
            for (int s = 0; s < C; s++)
            {
                // The first 12 cords pin at −m and the rest at +m, 0.052 along MountSide.
                V pin = m * (s < C / 2 ? -1f : 1f); anchor[s] = pin;
                if (Lines < 1f || seedCords)
                {
                    // Cord targets are spaced evenly from the pin to the skirt node at (j+1)/8.
                    for (int j = 0; j < J; j++) target[Cloth.Link(s, j)] = pin + (target[Cloth.Skirt(s)] - pin) * ((j + 1f) / (J + 1f));
                }
            }
        }
        /// <summary>
        /// A distance constraint: stretch applies when longer than rest, compression when shorter,
        /// and a zero stiffness skips it. With a &lt; 0 the pin is fixed and only b moves;
        /// otherwise each end takes half the correction.
        /// </summary>
        void Pair(int a, int b, V pin, float rest, float stretch, float compression)
        {
            V A = a < 0 ? pin : p[a]; float x = p[b].x - A.x, y = p[b].y - A.y, z = p[b].z - A.z, d = x * x + y * y + z * z; if (d < 1e-14f) return;
            // For example, rest 1, distance 2 and stiffness 0.97 give s = 0.485, so b moves back
            // by 0.485 of the offset.
            float stiffness = d >= rest * rest ? stretch : compression; if (stiffness <= 0f) return; float s = (1f - rest / (float)Math.Sqrt(d)) * stiffness;
            if (a < 0) { p[b].x -= x * s; p[b].y -= y * s; p[b].z -= z * s; return; } x = x * s * 0.5f; y = y * s * 0.5f; z = z * s * 0.5f;
            p[a].x += x; p[a].y += y; p[a].z += z; p[b].x -= x; p[b].y -= y; p[b].z -= z;
        }
        private static void TextilePair(ref V a, ref V b, float rest, float restSq, float stretch, float compression)
        {
            float x = b.x - a.x, y = b.y - a.y, z = b.z - a.z, d = x * x + y * y + z * z;
            if (d < 1e-14f) return;
            float s = (1f - rest / (float)Math.Sqrt(d)) * (d >= restSq ? stretch : compression);
            x = x * s * .5f; y = y * s * .5f; z = z * s * .5f; a.x += x; a.y += y; a.z += z; b.x -= x; b.y -= y; b.z -= z;
        }
        /// <summary>
        /// Drives the triangle's cross-product length (twice its area) toward nominal using its
        /// exact gradients. It skips errors within 1.2%, relaxes by 0.54 and clamps each step to
        /// ±0.28.
        /// </summary>
        void AreaLink(int a, int b, int c, float nominal)
        {
            ref V A = ref p[a]; ref V B = ref p[b]; ref V C = ref p[c];
            float ex = B.x - A.x, ey = B.y - A.y, ez = B.z - A.z, fx = C.x - A.x, fy = C.y - A.y, fz = C.z - A.z;
            float nx = ey * fz - ez * fy, ny = ez * fx - ex * fz, nz = ex * fy - ey * fx, len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len < 1e-8f || Math.Abs(nominal - len) < nominal * 0.012f) return;
            float il = 1f / len; nx *= il; ny *= il; nz *= il;
            float gbx = fy * nz - fz * ny, gby = fz * nx - fx * nz, gbz = fx * ny - fy * nx;
            float gcx = ny * ez - nz * ey, gcy = nz * ex - nx * ez, gcz = nx * ey - ny * ex;
            float gax = (gbx + gcx) * -1f, gay = (gby + gcy) * -1f, gaz = (gbz + gcz) * -1f;
            float denominator = gax * gax + gay * gay + gaz * gaz + (gbx * gbx + gby * gby + gbz * gbz) + (gcx * gcx + gcy * gcy + gcz * gcz);
            if (denominator < 1e-9f) return;
            float scale = Clamp((nominal - len) / denominator * 0.54f, -0.28f, 0.28f);
            A.x += gax * scale; A.y += gay * scale; A.z += gaz * scale; B.x += gbx * scale; B.y += gby * scale; B.z += gbz * scale; C.x += gcx * scale; C.y += gcy * scale; C.z += gcz * scale;
        }
        void Textile(int pass, bool landed)
        {
            // Compression stiffness falls from 0.75 to 0.23 as Relaxed goes from 0 to 1, and
            // diagonals get 65% of it. Area links run only on the third pass while landed.
            float bias = 0.23f + 0.52f * (1f - Relaxed), cross = bias * 0.65f; bool area = landed && pass == 2;
            for (int h = 0; h < R; h++)
            {
                // last wraps back to row, so each ring closes on itself.
                int row = h * S, last = row + S - 1; float dr = azimuth[h], da = along[h], ds = shear[h], ar = dr * dr, aa = da * da, ask = ds * ds;
                for (int s = row; s <= last; s++)
                {
                    // Each node links to its ring neighbour, to the node in the previous ring and
                    // to two diagonals.
                    int right = s == last ? row : s + 1; ref V a = ref p[s]; ref V b = ref p[right]; TextilePair(ref a, ref b, dr, ar, 0.9f, bias);
                    if (h > 0)
                    {
                        ref V up = ref p[s - S]; TextilePair(ref a, ref up, da, aa, 0.9f, bias);
                        TextilePair(ref a, ref p[right - S], ds, ask, 0.59f, cross);
                        TextilePair(ref b, ref up, ds, ask, 0.59f, cross);
                        if (area) { AreaLink(s, right, s - S, ao[h]); AreaLink(right, right - S, s - S, ai[h]); }
                    }
                }
            }
        }
        void Bridle(int pass)
        {
            if (segment < 1e-5f) return;
            for (int s = 0; s < C; s++)
            {
                int skirt = Cloth.Skirt(s); V pin = anchor[s];
                for (int j = 0; j <= J; j++)
                {
                    // Even passes sweep from the anchor outward and odd passes inward, which
                    // spreads corrections both ways.
                    int n = (pass & 1) == 0 ? j : J - j; int a = n == 0 ? -1 : Cloth.Link(s, n - 1); int b = Cloth.Link(s, n); V A = a < 0 ? pin : p[a]; V seg = p[b] - A; float length2 = seg.Sq;
                    float maximum = segment * segment; float operational = segment * 0.967f;
                    // Cords behave as ropes here: only overlong segments are pulled in.
                    if (length2 > maximum) Pair(a, b, pin, segment, 0.97f, 0f);
                    else if (Lines > 0.96f && length2 < operational * operational)
                    {
                        if (length2 < 1e-12f)
                            p[b] = p[b] + (frame * cs[s * 2] + V.Cross(axis, frame) * sn[s * 2]) * (operational * 0.35f);
                        else Pair(a, b, pin, operational, 0f, 0.69f);
                    }
                }
                // This keeps the skirt within 8 segments (the full cord) plus 0.6% of its pin.
                p[skirt] = pin + (p[skirt] - pin).Limit(segment * 8f * 1.006f);
            }
        }
        void Advance(float dt, V flow, float density, V gravity, bool full, bool landed)
        {
            float rho = 0.5f * density * flow.Sq; if (!Valid(rho)) throw new ArithmeticException("Non-finite drogue pressure");
            // A fully stowed chute in near-still air skips the whole substep and stays frozen.
            if (EjectAge == 0f && Lines == 0f && Fill == 0f && rho <= 0.012f) return;
            // q falls faster (rate 12) than it rises (rate 8); rising with dt 0.01, it covers
            // about 7.7% of the gap.
            if (!haveQ) { q = rho; haveQ = true; } q += (rho - q) * (1f - Decay(dt * (rho < q ? 12f : 8f)));
            // aero is 0.5 at q = 52, and opening reaches 1 at q = 1.75.
            float aero = q / (q + 52f), opening = Ramp(q / 1.75f);
            if (!landed)
            {
                // The ejection clock starts only once it has begun or the pressure exceeds 0.012.
                // After it, lines pay out at 0.58 to 2.3 per second depending on aero. Landing
                // freezes both.
                if (IsPacked && (EjectAge > 0f || q > 0.012f)) EjectAge = Math.Min(0.57f, EjectAge + dt);
                else if (!IsPacked) Lines = Math.Min(1f, Lines + dt * (0.58f + 1.72f * aero));
            }
            if (LidReleased) housingAge = Math.Min(6f, housingAge + dt);
            if (Lines >= 1f) { inflationTimer = Math.Min(3f, inflationTimer + dt); if (TiesReleased) openTime = Math.Min(6f, openTime + dt); }
            // The target fill is the override, 1 or Reef, scaled by opening and by a ramp on
            // inflationTimer from 0.12 to 0.6 s; it is 0 when landed.
            float requested = landed ? 0f :
                (ExternalFill >= 0f ? ExternalFill : full ? 1f : Reef) *
                opening * Ramp((inflationTimer - 0.12f) / 0.48f);
            // Fill eases exponentially. Opening is faster when reefed (3.8) than full (1.65),
            // scaled by aero and the sector rate; closing runs at 2.8 landed and 1.65 airborne.
            Fill = Sat(Fill + (requested - Fill) * (1f - Decay(dt * (requested > Fill ?
                (full ? 1.65f : 3.8f) *
                    (0.38f + 0.62f * aero) * sectors.OpeningRate :
                landed ? 2.8f : 1.65f))));
            Relaxed = Sat(Relaxed + dt * (landed ? 0.63f : -1.2f));
            clock += dt;
            if (!landed && !IsPacked && rho > 0.012f)
            {
                // When the flow is almost exactly opposite (dot < −0.97), a frame offset picks a
                // turning side. Each substep's turn is limited to 0.86·dt.
                V next = flow.Unit(axis); if (V.Dot(next, axis) < -0.97f) next = (next + frame * 0.23f).Unit(axis);
                axis = (axis + ((next - axis) * (dt * (1f + 2f * aero))).Limit(dt * 0.86f)).Unit(axis);
            }
            if (!landed)
            {
                // Rest lengths are re-measured while lines pay out or Fill sets a new high;
                // PaidMaterialFill holds that high-water mark, so a drop in Fill never shrinks
                // them.
                bool firstVisibleLine = Lines < 1f || Fill >= PaidMaterialFill; PaidMaterialFill = Math.Max(PaidMaterialFill, Fill);
                if (TiesReleased) sectors.Advance(dt, Fill, opening, flow, axis, frame, cs, sn, shade);
                // Excitation ramps in between EjectAge 0.26 and 0.40 and fades as Fill rises from
                // 0.03 to 0.48.
                Profile(firstVisibleLine, aero * Ramp((EjectAge - 0.26f) / 0.14f) * (1f - Ramp((Fill - 0.03f) / 0.45f)));
            }
            else { V m = MountSide.Unit(frame) * 0.052f; for (int s = 0; s < C; s++) anchor[s] = m * (s < C / 2 ? -1f : 1f); }
            Array.Copy(p, old, K);
            // The pull toward target is 358 when packed, otherwise 220·aero, scaled by opening and
            // fading as Relaxed rises; it is 0 when landed.
            float stiffness = landed ? 0f : (IsPacked ? 358f : 220f * aero) * opening * (1f - Ramp(Relaxed));
            if (landed) SettlingFlow.Sample(flow, gravity, density, Relaxed, frame, axis, cs, sn, drift);
            float velocityDecay = Decay(dt * (landed ? 3.7f : 6.9f + 3f * aero));
            float maximum = Math.Max(3f, Radius * 8f);
            V down = gravity.Unit(Up * -1f);
            for (int n = 0; n < K; n++)
            {
                // Gravity is scaled to 0.25 for canopy nodes in flight, 1 when landed, and 0.91
                // for cord nodes.
                V a = gravity * (n < N ? (landed ? 1f : 0.25f) : 0.91f);
                if (n < N)
                { if (landed) a += drift[n % S]; else if (stiffness > 0f) a += (target[n] - p[n]) * stiffness; }
                else
                {
                    if (stiffness > 0f && Lines < 1f) a += (target[n] - p[n]) * (stiffness * (1f - 0.86f * Ramp(Lines)));
                    // Cord nodes are dragged toward the flow velocity, with the difference limited
                    // to 12.
                    a += (flow - v[n]).Limit(12f) * (0.071f * density);
                    int cord = (n - N) / J, node = (n - N) % J;
                    // While landed, the first two nodes of each paid cord get a horizontal push
                    // along the cord's angle. The push grows with how far they hang below the
                    // anchor and with slack, which is full when the skirt is within 67% of the
                    // cord length and zero at full length.
                    if (landed && node < 2 && Lines >= 0.96f && segment > 0.02f)
                    {
                        float length = Ramp(-V.Dot(p[n] - anchor[cord], down) / segment);
                        float slack = Ramp((1f - (p[Cloth.Skirt(cord)] - anchor[cord]).Len / (segment * 8f)) / 0.33f);
                        if (length * slack > 0f)
                        {
                            V rawAxis = frame * cs[cord * 2] + V.Cross(axis, frame) * sn[cord * 2];
                            a += (rawAxis - down * V.Dot(down, rawAxis)).Unit(frame) * (gravity.Len * 2.35f * length * slack);
                        }
                    }
                }
                SolverKernels.Integrate(ref p[n], ref v[n], ref a, velocityDecay, dt, maximum);
            }
            if (!IsPacked)
            {
                // Four alternating textile and bridle passes run, plus two more bridle passes once
                // the lines are nearly paid.
                for (int pass = 0; pass < 4; pass++) { Textile(pass, landed); Bridle(pass); }
                if (Lines >= 0.96f) { Bridle(4); Bridle(5); }
            }
            SolverKernels.UpdateSpeeds(p, old, v, 1f / dt, maximum);
        }
        float Projected()
        {
            // The cross-product sum over the skirt ring is twice the enclosed area projected on
            // the axis. It is normalised by a constant times Radius², faded by Relaxed, and scaled
            // down at low q (full at q ≥ 0.9, and full before any pressure is seen).
            if (IsPacked || Lines < 0.999f) return 0f; V axialMoment = default(V);
            for (int s = N - S; s < N; s++) axialMoment += V.Cross(p[s], p[s == N - 1 ? N - S : s + 1]);
            return Sat(Math.Abs(V.Dot(axialMoment, axis)) / (6.265257f * Radius * Radius)) * (1f - Ramp(Relaxed)) * (haveQ ? Ramp(q / 0.9f) : 1f);
        }
        public void Step(float dt, V flow, float density, V gravity, bool full, IContact contact, bool landed, GroundPlane ground, V travel)
        {
            if (!Valid(dt) || !Valid(flow) || !Valid(density) || !Valid(gravity) || !Valid(travel) || density < 0f || density >= 1000f) throw new ArithmeticException("Invalid drogue step");
            // Non-positive dt is ignored, and dt is capped at 0.08.
            if (dt <= 0f) return; dt = Math.Min(0.08f, dt);
            // For example, dt 0.08 gives 8 substeps of 0.01, and dt 0.016 gives 2 of 0.008.
            int n = Math.Max(1, (int)Math.Ceiling(dt / 0.010001f)); float step = dt / n; V subTravel = travel * (1f / n);
            float retention = ground.Reach > 0f ? ground.Retention(step) : 1f;
            if (contact is IContactFrame frame) frame.SetStepTravel(subTravel);
            ICableContact cableContact = contact as ICableContact; IFabricContact fabricContact = contact as IFabricContact; IContactTransaction transaction = contact as IContactTransaction; bool budgetLost = false;
            Array.Copy(p, prev, K);
            for (int i = 0; i < n; i++)
            {
                Advance(step, flow, density, gravity, full, landed);
                // Contact starts once the payload is visible and stops for the rest of this Step
                // after any rejected substep.
                if (contact != null && PayloadVisible && !budgetLost)
                {
                    if (envelope == null) envelope = new ContactEnvelope(); envelope.Snapshot(p, v); bool accepted = false;
                    if (transaction != null) transaction.BeginValidatedSubstep();
                    try
                    {
                        // With cable contact, only canopy nodes go through Resolve and the cords
                        // are handled as spans; otherwise all K nodes do. Previous positions are
                        // shifted back by subTravel.
                        for (int j = 0, limit = cableContact != null ? N : K; j < limit; j++) contact.Resolve(j, old[j] - subTravel, ref p[j], ref v[j]);
                        if (cableContact != null && Lines > 0.015f)
                            for (int s = 0; s < C; s++) for (int j = 0; j <= J; j++)
                                {
                                    // The pair id gives each cord 8 ids, one per span from the
                                    // anchor through its J nodes.
                                    int a = Cloth.Link(s, j), pair = s * 8 + j;
                                    if (j == 0)
                                    {
                                        // pin is a local copy and decoy a throwaway velocity, so
                                        // corrections on the anchor side are discarded.
                                        V pin = anchor[s]; V decoy = default(V);
                                        cableContact.ResolveSpan(pair, -1, a, pin - subTravel, old[a] - subTravel, ref pin, ref p[a], ref decoy, ref v[a]);
                                    }
                                    else { int o = Cloth.Link(s, j - 1); cableContact.ResolveSpan(pair, o, a, old[o] - subTravel, old[a] - subTravel, ref p[o], ref p[a], ref v[o], ref v[a]); }
                                }
                        if (fabricContact != null) fabricContact.ResolvePanels(p, old, v, subTravel);
                        // && binds first, so a transaction reporting no corrections is accepted
                        // outright; otherwise the envelope check decides.
                        accepted = transaction != null && !transaction.HadCorrections || envelope.Accept(p, v, Radius, segment, landed);
                        if (!accepted) { RejectedContactSteps++; budgetLost = true; }
                    }
                    finally { if (transaction != null) transaction.EndValidatedSubstep(accepted); }
                }
                if (ground.Reach > 0)
                    for (int s = 0; s < K; s++) ground.Resolve(ref p[s], ref v[s], retention);
                for (int s = 0; s < K; s++) if (!Valid(p[s]) || !Valid(v[s])) throw new ArithmeticException("Non-finite drogue node");
            }
            // Area eases over the whole dt, at rate 7 when landed and 5 airborne.
            Area = Sat(Area + (Projected() - Area) * (1f - Decay(dt * (landed ? 7f : 5f))));
        }
        /// <summary>
        /// Only raises the saved fill. It rebuilds rest lengths at that fill, snaps positions to
        /// the shape if Relaxed &gt; 0, and then puts Fill back so it reinflates from the current
        /// value.
        /// </summary>
        public void RestoreMaterial(float paid)
        {
            if (!(paid >= 0f && paid <= 1f)) throw new ArithmeticException("Invalid saved drogue fabric");
            if (paid <= PaidMaterialFill) return;
            float current = Fill;
            if (Lines >= 0.999f) { inflationTimer = 1f; openTime = 3f; housingAge = 3f; }
            Fill = PaidMaterialFill = paid; Profile(true, 0f, true);
            if (Relaxed > 0f) { Array.Copy(target, p, K); Array.Copy(p, prev, K); }
            Fill = current;
        }
        public void RestorePose(float age, bool landed)
        {
            if (!Valid(age)) throw new ArgumentException("Invalid drogue restore age");
            EjectAge = Clamp(age, 0f, 0.57f);
            if (landed)
            {
                Relaxed = 0.6f; Area = 0f;
                if (Lines >= 1f) { inflationTimer = 1f; openTime = 3f; }
            }
            // housingAge is set to 3 when lines or fill exist; otherwise it is the time since the
            // lid threshold.
            housingAge = Lines > 0f || Fill > 0f ? 3f : Math.Max(0f, EjectAge - 0.09f);
            // The pose is rebuilt on its target shape with zero velocity.
            Profile(true, 0f, true); Array.Copy(target, p, K); Array.Copy(p, prev, K); Array.Clear(v, 0, K);
        }
        public void Weights(out float stowed, out float semi, out float deployed)
        {
            // semi never goes negative, because stowed is positive only when Area < reefed, where
            // deployed is 0.
            float reefed = Reef * Reef; stowed = Sat(1f - Area / reefed); deployed = Sat((Area - reefed) / (1f - reefed)); semi = 1f - stowed - deployed;
        }
    }
}
