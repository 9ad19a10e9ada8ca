/*
 * Replaces the native canopy renderers of each RealChute record on the part with simulated cloth
 * or drogue solvers, and puts them back whenever a group fails. FixedUpdate binds the groups
 * lazily, then steps each group's canopies with relative wind, gravity, ground planes and
 * contacts. LateUpdate draws the canopies, interpolated between fixed steps, and hides the native
 * renderers once every canopy is drawn. A landed, slow canopy builds up sleep time until its mesh
 * freezes at an anchor held relative to the main body. OnSave and OnDisable write the resting pose
 * under per-slot keys, and the first unpacked fixed step can restore that pose from the node kept
 * by OnLoad.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

using physicschute;

/// <summary>
/// Unity runs this component's FixedUpdate and LateUpdate after scripts with a lower execution
/// order in the same frame.
/// </summary>
[DefaultExecutionOrder(5100)]
public sealed class physicschuteRealChute : PartModule
{
    /// <summary>
    /// Sum of LiveCount over the groups that have not failed, set after each FixedUpdate. It is
    /// reduced when a group fails in LateUpdate and zeroed by Stop and OnDisable. OnDisable takes a
    /// checkpoint only while it is above zero.
    /// </summary>
    [KSPField(guiActive = true, guiName = "physicschute canopies (RealChute)")]
    public int activeCanopies;
    /// <summary>
    /// When false, Surface returns an empty GroundPlane and canopies neither prepare nor render
    /// contacts.
    /// </summary>
    [KSPField]
    public bool collisions = true;

    /// <summary>
    /// One entry per native record, filled once by Bind; a group's position in the list equals its
    /// slot.
    /// </summary>
    readonly List<Group> groups = new List<Group>(4);
    /// <summary>
    /// Shared raycast buffer for Surface; RaycastNonAlloc drops any hits beyond its 24 entries.
    /// </summary>
    readonly RaycastHit[] hits = new RaycastHit[24];
    /// <summary>
    /// Gates Restore. It is cleared after the first unpacked FixedUpdate and set again by an
    /// OnDisable checkpoint.
    /// </summary>
    bool allowSaved = true;
    /// <summary>
    /// Node from OnLoad or from an OnDisable checkpoint; Restore reads poses from it, and OnSave
    /// forwards from it.
    /// </summary>
    ConfigNode stored;
    bool bound;
    bool fault;
    bool haveDisableCheckpoint;
    /// <summary>
    /// Counts Bind polls made while a RealChute module exists but exposes no records.
    /// </summary>
    int pending;
    /// <summary>
    /// Static, so every instance of this module draws from the same physics and visual budgets.
    /// </summary>
    static readonly DrogueWorkBudget PhysicsBudget = new DrogueWorkBudget(16, 4096, 12000);
    static readonly DrogueWorkBudget VisualBudget = new DrogueWorkBudget(16, 4096, 11000);
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Owns one native record: resolves its transforms, hides its renderers while cloth is drawn,
    /// and runs the canopies' flight, landing, freeze and save state.
    /// </summary>
    sealed class Group
    {
        readonly int slot;
        readonly RealChuteReader.Binding binding;
        readonly object native;
        /// <summary>
        /// Persisted key prefix; for slot 2, canopy 0's line value is stored under
        /// "awRC039.2.0.line".
        /// </summary>
        readonly string key;
        /// <summary>
        /// True while enabledBefore holds a snapshot; Clear restores renderers only then.
        /// </summary>
        bool tookRenderers;
        /// <summary>
        /// False until Fixed has run once for this binding or after Disabled. Restore and adoption
        /// of an already filled canopy are tried only while it is false.
        /// </summary>
        bool observed;
        /// <summary>
        /// True while the canopies rest on supporting ground; Save writes nothing otherwise.
        /// </summary>
        bool settling;
        bool meshFrozen;
        /// <summary>
        /// Set when a step is skipped. Render then uses alpha 1 and no contacts, and the next step
        /// is treated as a phase boundary.
        /// </summary>
        bool holding;
        Renderer[] renderers;
        bool[] enabledBefore;
        string nativeName;
        RealChuteReader.Sample geometry;
        /// <summary>
        /// Countdown in seconds until the native geometry is read and compared again.
        /// </summary>
        float verifyGeometry;
        Vector3 mountLocal;
        /// <summary>
        /// Part-local ejection direction; radial parts point it away from their parent.
        /// </summary>
        Vector3 outlet;
        GroundSleep sleep;
        readonly GroundAnchor frozenAnchor = new GroundAnchor();
        readonly TouchdownGate touch = new TouchdownGate();
        Canopy[] canopies;
        float lastTick;
        float lastRawDt;
        /// <summary>
        /// -1 means no step has run yet, so the first step is never a phase boundary.
        /// </summary>
        int lastWarp = -1;
        /// <summary>
        /// Seconds the native sample has been inactive without ground support.
        /// </summary>
        float cutGrace;
        public Transform Source { get; private set; }
        public Transform Cover { get; private set; }
        public bool Failed { get; private set; }
        public int LiveCount { get { return canopies == null ? 0 : canopies.Length; } }

        public Group(int index, RealChuteReader.Binding b, object chute)
        {
            slot = index;
            binding = b;
            native = chute;
            key = "awRC039." + index.ToString(Inv) + ".";
        }

        /// <summary>
        /// Throws on any unusable hierarchy so the caller's Fail keeps the native visual. The
        /// canopy must exist, differ from the part transform and not share a hierarchy with the
        /// cover.
        /// </summary>
        public void Bind(physicschuteRealChute m)
        {
            Source = binding.Canopy(m.part, native);
            Cover = binding.Cover(m.part, native);
            nativeName = binding.Name(native);
            if (!Source || Source == m.part.transform || Shares(Source, Cover))
                throw new InvalidOperationException("no isolated canopy hierarchy");
            renderers = Source.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) throw new InvalidOperationException("native canopy has no renderer");
            enabledBefore = new bool[renderers.Length];
            mountLocal = m.part.transform.InverseTransformPoint(Source.position);
            // Written negated so NaN also fails; the limit is 100 m from the part origin.
            if (!(mountLocal.sqrMagnitude < 1e4f)) throw new InvalidOperationException("unsafe outlet position");
            string partName = m.part.partInfo == null ? m.part.name : m.part.partInfo.name;
            if (partName == "parachuteRadial" || partName == "radialDrogue" || partName == "RC_radial")
            {
                if (m.part.parent)
                {
                    Vector3 outward = m.part.transform.position - m.part.parent.transform.position;
                    // Projecting onto the parent's up plane makes the outlet horizontal. A part
                    // sitting straight above its parent projects to near zero and falls back to
                    // mountLocal.
                    outward = Vector3.ProjectOnPlane(outward, m.part.parent.transform.up);
                    outlet = outward.sqrMagnitude > 0.001f
                        ? m.part.transform.InverseTransformDirection(outward.normalized)
                        : mountLocal;
                }
                else outlet = mountLocal;
            }
            else outlet = mountLocal;
            // Any outlet shorter than about 0.045 m falls back to local up.
            if (outlet.sqrMagnitude < 0.002f) outlet = Vector3.up;
        }

        /// <summary>
        /// Caches the geometry; Bind sums the returned counts against the ten-canopy limit.
        /// </summary>
        public int BindSize(bool drogue)
        {
            geometry = binding.Geometry(native, drogue);
            return geometry.Count;
        }

        public void Fail(physicschuteRealChute m, Exception e)
        {
            // Only the first failure is logged; Clear then restores the renderers. FixedUpdate and
            // LateUpdate skip failed groups from then on.
            if (!Failed) Debug.LogWarning("[physicschute] RealChute #" + slot +
                " native visual kept on " + m.part.name + ": " + e.Message);
            Failed = true;
            Clear();
        }

        void Conceal()
        {
            // The snapshot is taken only on the first call after Clear. Otherwise later calls,
            // made with the renderers already off, would overwrite the original enabled states.
            if (!tookRenderers)
            {
                for (int i = 0; i < renderers.Length; ++i)
                    enabledBefore[i] = renderers[i] && renderers[i].enabled;
                tookRenderers = true;
            }
            for (int i = 0; i < renderers.Length; ++i)
                if (renderers[i] && renderers[i].enabled) renderers[i].enabled = false;
        }

        /// <summary>
        /// Undoes Conceal, disposes the canopies and resets every landing state, which leaves the
        /// group ready for a fresh deployment.
        /// </summary>
        public void Clear()
        {
            if (tookRenderers)
            {
                for (int i = 0; i < renderers.Length; ++i)
                    if (renderers[i]) renderers[i].enabled = enabledBefore[i];
                tookRenderers = false;
            }
            if (canopies != null)
            {
                for (int i = 0; i < canopies.Length; ++i)
                    if (canopies[i] != null) canopies[i].Dispose();
                canopies = null;
            }
            settling = meshFrozen = holding = false;
            cutGrace = 0f;
            sleep.Reset();
            frozenAnchor.Reset();
            touch.Restore(false);
        }

        public void Disabled()
        {
            Clear();
            // Resetting observed lets a re-enabled module try Restore again.
            observed = false;
        }

        uint Id(physicschuteRealChute m, int index)
        {
            // Deterministic for a given part, slot, name and index. Save and Restore pass the same
            // id, so a stored mesh reads back into the same canopy.
            return RealChuteReader.Seed(m.part.flightID, slot, nativeName, index);
        }

        void Begin(physicschuteRealChute m, RealChuteReader.Sample s, Vector3 axis,
            Vector3 launch, float fill, float line, float[] lines = null, float[] ages = null)
        {
            // One solver per sampled canopy: a Cloth for main canopies, a DrogueSolver for
            // drogues. Each index is fanned around the axis using the part's right vector. When
            // restoring, lines and ages replace the shared line value and supply each pose age.
            canopies = new Canopy[s.Count];
            for (int i = 0; i < canopies.Length; ++i)
            {
                var dir = RealChuteReader.Direction(axis, m.part.transform.right, canopies.Length, i);
                float wl = lines == null ? line : lines[i];
                IChutePhysics solver;
                if (!s.Drogue) solver = new Cloth(s.Radius, s.Reef, Id(m, i), Convert3.V3(dir), wl, fill);
                else solver = new DrogueSolver(s.Radius, s.Reef, Id(m, i), Convert3.V3(dir), wl, fill);
                solver.EjectionAxis = Convert3.V3(RealChuteReader.Direction(launch, m.part.transform.right, canopies.Length, i));
                solver.MountSide = Convert3.V3(m.part.transform.right);
                if (ages != null) solver.RestorePose(ages[i], true);
                canopies[i] = new Canopy(solver, m.part);
            }
        }

        static double Scalar(string value)
        {
            double r;
            // Null or unparseable text gives NaN, which fails every negated range check below.
            return double.TryParse(value, NumberStyles.Float, Inv, out r) ? r : double.NaN;
        }

        static float ScalarOr(string value, float fallback)
        {
            // A missing value takes the fallback. A present but unparseable value becomes NaN and
            // is rejected by the caller.
            return string.IsNullOrEmpty(value) ? fallback : (float)Scalar(value);
        }

        /// <summary>
        /// A false return leaves canopies null, and Fixed continues as a fresh deployment. Without
        /// ground support only a fully slept pose, with elapsed exactly 30 and a readable anchor,
        /// is accepted. For example, a saved time of 12 on a vessel that is no longer low is
        /// rejected.
        /// </summary>
        bool Restore(physicschuteRealChute m, RealChuteReader.Sample s, Vector3 axis, Vector3 launch, bool support)
        {
            var saved = m.stored;
            double elapsed = saved == null ? double.NaN : Scalar(saved.GetValue(key + "time"));
            if (!(elapsed >= 0d && elapsed <= 30d)) return false;
            if (!support && elapsed < 30d) return false;
            if (!support && !frozenAnchor.Read(m.vessel.mainBody, saved.GetValue(key + "anchor"))) return false;
            var lines = new float[s.Count];
            var ages = new float[s.Count];
            for (int i = 0; i < s.Count; ++i)
            {
                string prefix = key + i.ToString(Inv) + ".";
                lines[i] = ScalarOr(saved.GetValue(prefix + "line"), 1f);
                ages[i] = ScalarOr(saved.GetValue(prefix + "age"), 0.57f);
                // Lines must lie in 0..1 and ages in 0.26..0.57; a missing age defaults to 0.57.
                if (!(lines[i] >= 0f && lines[i] <= 1f && ages[i] >= 0.26f && ages[i] <= 0.57f)) return false;
            }
            Begin(m, s, axis, launch, 0f, 1f, lines, ages);
            var transform = m.part.transform;
            for (int i = 0; i < canopies.Length; ++i)
            {
                var c = canopies[i];
                string prefix = key + i.ToString(Inv) + ".";
                double paid = Scalar(saved.GetValue(prefix + "paid"));
                // Clear disposes the canopies already built, so a partial restore never stays
                // live.
                if (!(paid >= 0d && paid <= 1d)) { Clear(); return false; }
                c.RestoreMaterial((float)paid);
                if (!SavedGround.Read(c.Physics, saved.GetValue(prefix + "mesh"), Id(m, i),
                    Convert3.V3(transform.right), Convert3.V3(transform.up), Convert3.V3(transform.forward), true))
                { Clear(); return false; }
            }
            touch.Restore(support);
            settling = true;
            sleep.Restore((float)elapsed);
            // A slept pose is frozen at its saved anchor, or at the current mount point if the
            // anchor cannot be read. Freeze gets no final contacts here, so it uses an empty
            // ground plane.
            if (sleep.Sleeping)
            {
                Vector3 anchor;
                Quaternion savedRotation;
                if (!frozenAnchor.Read(m.vessel.mainBody, saved.GetValue(key + "anchor")) ||
                    !frozenAnchor.TryGet(m.vessel.mainBody, out anchor, out savedRotation))
                    anchor = transform.TransformPoint(mountLocal);
                Freeze(m, anchor, false);
            }
            return true;
        }

        public bool Save(physicschuteRealChute m, ConfigNode n)
        {
            if (!settling || canopies == null) return false;
            try
            {
                var ground = new string[canopies.Length];
                var transform = m.part.transform;
                Vector3 anchor;
                Quaternion savedRotation = Quaternion.identity;
                // A frozen mesh is written in the axes of the captured rotation; otherwise the
                // identity is used.
                if (meshFrozen && !frozenAnchor.TryGet(m.vessel.mainBody, out anchor, out savedRotation))
                    savedRotation = Quaternion.identity;
                var inverseRotation = Quaternion.Inverse(savedRotation);
                for (int i = 0; i < canopies.Length; ++i)
                {
                    ground[i] = SavedGround.Write(canopies[i].Physics, Id(m, i),
                        Convert3.V3(inverseRotation * transform.right), Convert3.V3(inverseRotation * transform.up),
                        Convert3.V3(inverseRotation * transform.forward), true);
                    // All meshes are written before the node is touched, so an empty result leaves
                    // the node without a partial set.
                    if (string.IsNullOrEmpty(ground[i])) return false;
                }
                n.SetValue(key + "time", sleep.Elapsed.ToString("R", Inv), true);
                string savedAnchor = frozenAnchor.Write();
                if (meshFrozen && !string.IsNullOrEmpty(savedAnchor)) n.SetValue(key + "anchor", savedAnchor, true);
                for (int i = 0; i < canopies.Length; ++i)
                {
                    string prefix = key + i.ToString(Inv) + ".";
                    n.SetValue(prefix + "mesh", ground[i], true);
                    n.SetValue(prefix + "paid", canopies[i].Paid.ToString("R", Inv), true);
                    n.SetValue(prefix + "line", canopies[i].Physics.Lines.ToString("R", Inv), true);
                    n.SetValue(prefix + "age", canopies[i].Physics.EjectAge.ToString("R", Inv), true);
                }
                return true;
            }
            catch (Exception e)
            {
                // An exception skips only this group's pose; OnSave can then forward an earlier
                // checkpoint.
                Debug.LogWarning("[physicschute] skipped optional RealChute pose: " + e.Message);
                return false;
            }
        }

        static readonly string[] PoseKeys = new[] { "mesh", "paid", "line", "age" };

        /// <summary>
        /// Copies a group's earlier pose key by key when a live Save produced none. Nothing is
        /// copied unless a time value exists.
        /// </summary>
        public void Forward(ConfigNode from, ConfigNode to)
        {
            string time = from.GetValue(key + "time");
            if (String.IsNullOrEmpty(time)) return;
            to.SetValue(key + "time", time, true);
            string anchor = from.GetValue(key + "anchor");
            if (!String.IsNullOrEmpty(anchor)) to.SetValue(key + "anchor", anchor, true);
            for (int i = 0; i < geometry.Count; ++i)
            {
                string prefix = key + i.ToString(Inv) + ".";
                foreach (string suffix in PoseKeys)
                {
                    string value = from.GetValue(prefix + suffix);
                    if (value != null) to.SetValue(prefix + suffix, value, true);
                }
            }
        }

        public void Fixed(physicschuteRealChute m, float dt)
        {
            // A stowed chute drops any cloth and is marked observed, so a later deployment starts
            // fresh.
            var phase = binding.ReadPhase(native);
            if (phase == RealChuteReader.Phase.Stowed)
            {
                if (canopies != null) Clear();
                observed = true;
                return;
            }
            // A frozen mesh is no longer stepped or checked; Render only repositions it.
            if (meshFrozen) return;
            if (!Source || Source != binding.Canopy(m.part, native))
                throw new InvalidOperationException("native renderer tree changed");
            // While packed, no step runs; holding makes the next step a phase boundary.
            if (m.vessel.packed || m.part.packed) { holding = true; return; }
            // Geometry is re-read every 0.75 s. While canopies are live, any change in size, reef,
            // count or kind throws, and a count change throws even with no canopies.
            verifyGeometry -= dt;
            if (verifyGeometry <= 0f)
            {
                var fresh = binding.Geometry(native, m.HintDrogue());
                if (canopies != null && (geometry.Count != fresh.Count || geometry.Drogue != fresh.Drogue ||
                    Math.Abs(geometry.Radius - fresh.Radius) > 0.002f || Math.Abs(geometry.Reef - fresh.Reef) > 0.0001f))
                    throw new InvalidOperationException("native canopy dimensions changed in flight");
                if (geometry.Count != fresh.Count)
                    throw new InvalidOperationException("native canopy topology changed in flight");
                geometry = fresh;
                verifyGeometry = 0.75f;
            }
            var sample = binding.ReadActive(native, geometry, phase);
            if (sample.Active) cutGrace = 0f;
            var anchor = m.part.transform.TransformPoint(mountLocal);
            var velocity = (Vector3)m.vessel.srf_velocity;
            var wind = m.Flow(anchor);
            var upAxis = (Vector3)m.vessel.upAxis;
            // Negated comparisons also reject NaN positions, winds or axes.
            if (!(anchor.sqrMagnitude < 1e16f && wind.sqrMagnitude < 1e12f && upAxis.sqrMagnitude > 0.5f))
                throw new InvalidOperationException("invalid native flight pose");
            float speed = velocity.magnitude;
            float verticalSpeed = Mathf.Abs(Vector3.Dot(velocity, upAxis));
            var rb = m.part.Rigidbody;
            // Uses the relative airflow above 0.2 m/s, otherwise up. Within about 63 degrees of
            // the native axis (|cos| > 0.45), the direction is pulled 72% toward that axis,
            // keeping its sign.
            var direction = wind.sqrMagnitude > 0.04f ? wind.normalized : upAxis.normalized;
            var nativeAxis = Source.forward;
            float along = Vector3.Dot(direction, nativeAxis);
            if (Mathf.Abs(along) > 0.45f)
                direction = Vector3.Lerp(direction, along > 0f ? nativeAxis : -nativeAxis, 0.72f).normalized;
            var launch = m.part.transform.TransformDirection(outlet).normalized;
            float height = physicschuteLanding.Height(m.vessel);
            // Counts as ground when landed or splashed with a terrain height of 0..4.8 m, or
            // splashed within 4.8 m of sea level. A landed vessel without a usable height is
            // checked with a downward ray from the first canopy.
            bool ground = m.vessel.LandedOrSplashed &&
                (height >= 0f && height < 4.8f || m.vessel.Splashed &&
                    Math.Abs(m.vessel.altitude) < 4.8);
            if (m.vessel.LandedOrSplashed && !ground && canopies != null)
            {
                var measuredGround = m.Surface(anchor, canopies[0].Physics);
                if (measuredGround.Reach > 0f)
                {
                    float measuredHeight = measuredGround.Distance(default(V));
                    ground = measuredHeight >= -0.45f && measuredHeight < 4.8f;
                }
            }
            // Support needs ground plus vertical speed below 3.3 m/s and total speed below 4.2
            // m/s.
            bool low = ground && verticalSpeed < 3.3f && speed < 4.2f;
            // Only the first observation of this binding tries the stored pose. A restored, still
            // unfrozen pose keeps canopies set, so Begin is skipped below.
            if (!observed && m.allowSaved && m.stored != null && Restore(m, sample, direction, launch, low))
            {
                if (meshFrozen) { observed = true; return; }
            }
            if (!(sample.Active || canopies != null))
            {
                observed = true;
                return;
            }
            bool support = touch.Tick(dt, low, low, verticalSpeed);
            // Without native activity or support, a low canopy is held for up to 0.58 s (about 29
            // steps at 0.02 s) before it is cleared.
            if (!sample.Active && !support)
            {
                cutGrace += dt;
                if (low && cutGrace <= 0.58f)
                {
                    // Hold for a short 0.58 s bridge after the native canopy clears,
                    // without submitting another cloth solve.
                    holding = true;
                    observed = true;
                    return;
                }
                Clear();
                observed = true;
                return;
            }
            // Without a dynamic rigidbody and without support, stepping waits.
            if ((!rb || rb.isKinematic) && !support) { holding = true; return; }
            if (canopies == null)
            {
                // A canopy first observed already deployed, with clock at or above 0.58 and some
                // fill, starts at the native fill with lines set to 1; otherwise it deploys from
                // zero.
                bool adopt = !observed && sample.Clock >= 0.58 && sample.Fill > 0.002f;
                Begin(m, sample, direction, launch, adopt ? sample.Fill : 0f, adopt ? 1 : 0);
            }
            // Losing support restarts sleep timing, so only continuous rest can freeze the mesh.
            if (!support && settling) { settling = false; sleep.Reset(); }
            if (support) settling = true;
            bool needsContacts = false;
            float rawDt = Time.fixedDeltaTime;
            int warp = TimeWarp.CurrentRateIndex;
            // A hold, a warp index change or a fixed step change above 0.0038 s marks a boundary.
            // Each canopy then drops its motion continuity.
            bool phaseBoundary = holding || (lastWarp >= 0 && (lastWarp != warp || Math.Abs(lastRawDt - rawDt) > 0.0038f));
            holding = false;
            lastWarp = warp;
            lastRawDt = rawDt;
            float airDensity = (float)m.vessel.atmDensity;
            if (!(airDensity >= 0f && airDensity < 1000f))
                throw new InvalidOperationException("invalid native atmospheric density");
            for (int i = 0; i < canopies.Length; ++i)
            {
                var c = canopies[i];
                var dir = RealChuteReader.Direction(direction, m.part.transform.right, canopies.Length, i);
                // Each canopy receives the full relative-wind speed along its own fanned
                // direction.
                c.Tick(m, sample, anchor, dir * wind.magnitude, velocity, rb, dt, airDensity, support, phaseBoundary);
                needsContacts |= c.Physics.PayloadVisible;
            }
            lastTick = Time.fixedTime;
            observed = true;
            // Sleep time builds up only while supported and with at least one payload visible.
            if (support && needsContacts)
            {
                sleep.Advance(dt);
                if (sleep.Sleeping) Freeze(m, anchor, true);
            }
        }

        /// <summary>
        /// Bakes every view at the anchor, releases the canopies' contacts and captures the anchor
        /// relative to the main body, so Render can place the mesh after the part moves.
        /// </summary>
        void Freeze(physicschuteRealChute m, Vector3 anchor, bool finalContacts)
        {
            foreach (var c in canopies)
            {
                var visualContacts = finalContacts ? c.RenderContacts(m) : null;
                c.View.Freeze(c.Physics, anchor,
                    finalContacts ? c.Ground : new GroundPlane(), visualContacts, c.Gravity);
                c.ReleaseContacts();
            }
            frozenAnchor.Capture(m.vessel.mainBody, anchor);
            meshFrozen = true;
            Conceal();
        }

        /// <summary>
        /// Frozen meshes are repositioned from the body-relative anchor. Live ones are
        /// interpolated: 0.01 s after a tick with a 0.02 s step gives alpha 0.5.
        /// </summary>
        public void Render(physicschuteRealChute m)
        {
            if (canopies == null) return;
            if (meshFrozen)
            {
                Vector3 p;
                Quaternion r;
                if (frozenAnchor.TryGet(m.vessel.mainBody, out p, out r))
                    foreach (var c in canopies) c.View.PositionFrozen(p, r);
                return;
            }
            Vector3 anchor = m.part.transform.TransformPoint(mountLocal);
            float alpha = holding ? 1f : Mathf.Clamp01((Time.time - lastTick) / Mathf.Max(1e-4f, Time.fixedDeltaTime));
            bool allVisible = true;
            foreach (var c in canopies)
            {
                if (!c.Physics.PayloadVisible) { allVisible = false; continue; }
                c.View.Draw(c.Physics, anchor, alpha, c.Ground, holding ? null : c.RenderContacts(m), c.Gravity);
            }
            // Native renderers are hidden only in a frame where every canopy's payload is visible.
            if (allVisible) Conceal();
        }
    }

    /// <summary>
    /// Pairs one solver with its view, its contact set and wind continuity. It also keeps the last
    /// ground plane and gravity for drawing.
    /// </summary>
    sealed class Canopy : IDisposable
    {
        public readonly IChutePhysics Physics;
        public readonly CanopyView View;
        Contacts contacts;
        Vector3 lastAnchor;
        Vector3 lastVelocity;
        bool track;
        bool hadContact;
        int rejects;
        public GroundPlane Ground;
        public Vector3 Gravity;
        readonly WindContinuity wind = new WindContinuity();

        public Canopy(IChutePhysics c, Part p) { Physics = c; View = new CanopyView(p, null, null); }

        public float Paid { get { var d = Physics as DrogueSolver; return d != null ? d.PaidMaterialFill : ((Cloth)Physics).PaidMaterialFill; } }
        public void RestoreMaterial(float value)
        {
            var d = Physics as DrogueSolver;
            if (d == null) { ((Cloth)Physics).RestoreMaterial(value); return; }
            d.RestoreMaterial(value);
        }

        /// <summary>
        /// Advances one solver by one fixed step and throws on non-finite results, which makes the
        /// group fail.
        /// </summary>
        public void Tick(physicschuteRealChute m, RealChuteReader.Sample s, Vector3 anchor, Vector3 raw, Vector3 velocity,
            Rigidbody rb, float dt, float density, bool ground, bool restart)
        {
            // Continuity requires a previous tick, no restart and no scene rebase detected between
            // the two anchors.
            bool continuous = track && !restart && !GroundPlane.SceneRebased(Convert3.V3(lastAnchor),
                Convert3.V3(anchor), Convert3.V3(velocity), dt);
            // Average-velocity displacement: speeds of 10 and 12 m/s over 0.02 s give 0.22 m.
            V groundMotion = continuous ? GroundPlane.StableDelta(Convert3.V3((lastVelocity + velocity) * (0.5f * dt)), dt)
                : new V();
            // Frame acceleration, with dt floored at 0.006 and the result capped at 20 m/s². A
            // change of 0.1 m/s over 0.02 s gives 5 m/s², which is subtracted from gravity.
            Vector3 induced = continuous ? Vector3.ClampMagnitude((velocity - lastVelocity) /
                Mathf.Max(0.006f, dt), 20f) : Vector3.zero;
            lastAnchor = anchor;
            lastVelocity = velocity;
            track = true;
            var local = wind.Sample(Convert3.V3(raw), dt, !continuous);
            var gravity = (Vector3)FlightGlobals.getGeeForceAtPosition(anchor) - induced;
            if (!(gravity.sqrMagnitude < 1e8f))
                throw new InvalidOperationException("invalid cloth gravity");
            // The rendering copy is clamped to 30; Step receives the unclamped gravity.
            Gravity = Vector3.ClampMagnitude(gravity, 30f);
            Ground = m.Surface(anchor, Physics);
            // Contacts are prepared only with collisions on and either ground support or a dynamic
            // rigidbody.
            bool wantsContacts = m.collisions && (ground || (rb && !rb.isKinematic));
            bool drogue = s.Drogue;
            if (wantsContacts)
            {
                if (contacts == null) contacts = new Contacts();
                if (drogue)
                {
                    contacts.BeginDrogueTick(PhysicsBudget.Enter(Time.frameCount, Time.fixedTime));
                }
                contacts.Prepare(Physics, anchor, rb, dt, false,
                    Convert3.U(groundMotion), m.part, ground);
            }
            hadContact = wantsContacts && contacts.CandidateCount > 0;
            Physics.MountSide = Convert3.V3(m.part.transform.right);
            if (drogue) ((DrogueSolver)Physics).ExternalFill = s.Fill;
            else ((Cloth)Physics).ExternalFill = s.Fill;
            int rejectedBeforeStep = Physics.RejectedContactSteps;
            Physics.Step(dt, local, density, Convert3.V3(gravity), s.State != RealChuteReader.Phase.Reefed,
                hadContact ? contacts : null, ground, Ground, groundMotion);
            if (!(Physics.Area >= 0f && Physics.Area <= 1f))
                throw new InvalidOperationException("non-finite RealChute fabric");
            // Counts consecutive steps that added rejected contacts; six in a row while airborne
            // fail the group.
            rejects = Physics.RejectedContactSteps == rejectedBeforeStep ? 0 : rejects + 1;
            if (!ground && rejects >= 6)
                throw new InvalidOperationException("repeated contact geometry rejection");
        }

        /// <summary>
        /// Null when there is nothing to draw against. Otherwise it charges the shared drogue
        /// visual budget or starts a main-canopy visual frame.
        /// </summary>
        public Contacts RenderContacts(physicschuteRealChute m)
        {
            if (!m.collisions || !hadContact || contacts == null || contacts.PanelCandidateCount == 0)
                return null;
            if (Physics is DrogueSolver)
                contacts.SetDrogueVisualBudget(VisualBudget.Enter(Time.frameCount, 0f));
            else contacts.BeginMainVisualFrame();
            return contacts;
        }

        public void ReleaseContacts()
        {
            if (contacts != null) { contacts.Dispose(); contacts = null; }
            hadContact = false;
        }

        public void Dispose()
        {
            // The finally block releases contacts even if View.Dispose throws.
            try { View.Dispose(); }
            finally { ReleaseContacts(); }
        }
    }

    public override void OnLoad(ConfigNode n)
    {
        base.OnLoad(n);
        // Kept for Restore and Forward until the first unpacked FixedUpdate drops it.
        stored = n;
    }

    public override void OnSave(ConfigNode n)
    {
        base.OnSave(n);
        if (!part || !vessel) return;
        // A group with no live pose forwards the earlier pose only while an OnDisable checkpoint
        // is pending.
        foreach (var g in groups)
            if (!g.Save(this, n) && haveDisableCheckpoint && stored != null)
                g.Forward(stored, n);
    }

    public override void OnStart(StartState state)
    {
        base.OnStart(state);
        // Outside flight the module stays idle for its whole lifetime.
        if (!HighLogic.LoadedSceneIsFlight) fault = true;
    }

    static bool Shares(Transform a, Transform b)
    {
        // True when the transforms are equal or either one is an ancestor of the other; false if
        // either is missing.
        return a && b && (a == b || a.IsChildOf(b) || b.IsChildOf(a));
    }

    bool HintDrogue()
    {
        string name = part.partInfo == null ? part.name : part.partInfo.name;
        return DrogueRoute.IsDrogue(name);
    }

    /// <summary>
    /// Returning false makes FixedUpdate call again next step. A part with RealChuteFAR counts as
    /// bound with no groups. More than eight records, or more than ten canopies, raise a module
    /// fault. Per-record failures fail only their own group.
    /// </summary>
    bool Bind()
    {
        if (part.Modules.Contains("RealChuteFAR"))
        {
            bound = true;
            return true;
        }

        int adapterCount = 0;
        var bindings = new List<Group>(4);
        bool foundModule = false;
        for (int i = 0; i < part.Modules.Count; ++i)
        {
            var module = part.Modules[i];
            if (!RealChuteReader.Binding.IsRealModule(module)) continue;
            foundModule = true;
            var b = new RealChuteReader.Binding(module);
            var records = b.Records(module);
            if (records == null || records.Count == 0) continue;
            for (int j = 0; j < records.Count; ++j)
            {
                if (adapterCount >= 8)
                    throw new InvalidOperationException("more native records than the cloth adapter supports");
                var g = new Group(adapterCount++, b, records[j]);
                try { g.Bind(this); }
                catch (Exception e) { g.Fail(this, e); }
                bindings.Add(g);
            }
        }
        if (foundModule && bindings.Count == 0)
        {
            // Native records may only appear after a later update; poll briefly
            // before binding with none.
            if (pending++ < 150) return false;
        }
        groups.AddRange(bindings);
        for (int i = 0; i < groups.Count; ++i)
            for (int j = i + 1; j < groups.Count; ++j)
            {
                var a = groups[i];
                var other = groups[j];
                // Overlapping hierarchies fail both groups, so neither hides the other's
                // renderers.
                if (Shares(a.Source, other.Source) || Shares(a.Source, other.Cover) || Shares(other.Source, a.Cover))
                {
                    var overlap = new InvalidOperationException(
                        "canopy model overlaps another native visual");
                    a.Fail(this, overlap);
                    other.Fail(this, overlap);
                }
            }
        int canopyCount = 0;
        bool drogue = HintDrogue();
        foreach (var g in groups)
        {
            if (g.Failed) continue;
            try { canopyCount += g.BindSize(drogue); }
            catch (Exception e) { g.Fail(this, e); }
        }
        if (canopyCount > 10)
            throw new InvalidOperationException("simultaneous canopy count exceeds adapter safety budget");
        bound = true;
        if (canopyCount > 0)
            Debug.Log("[physicschute] version=0.3.9 RealChute visual-only adapter on " +
                part.name + "; " + canopyCount + " supported canopy slots");
        return true;
    }

    /// <summary>
    /// Air velocity relative to the vessel: with no wind and a fall at 8 m/s, the flow is 8 m/s
    /// upward.
    /// </summary>
    Vector3 Flow(Vector3 anchor)
    {
        Vector3 wind = physicschuteChute.Wind == null ? Vector3.zero : Vector3.ClampMagnitude(physicschuteChute.Wind(vessel, anchor), 200f);
        return wind - (Vector3)vessel.srf_velocity;
    }

    GroundPlane Surface(Vector3 anchor, IChutePhysics cloth)
    {
        if (!collisions || !vessel.mainBody) return new GroundPlane();
        var up = (Vector3)vessel.upAxis;
        if (!(up.sqrMagnitude > 0.5f)) return new GroundPlane();
        float r = cloth.Radius;
        // The ray starts offset above the anchor and runs 3.4r beyond that. For r = 4, the offset
        // is 1.32 and the length 14.92.
        float offset = Mathf.Max(0.65f, 0.33f * r), length = 3.4f * r + offset;
        var lead = Vector3.zero;
        // Sums twelve cloth points; the 1/12 below turns them into their mean, which shifts the
        // ray horizontally.
        for (int i = 432; i < 480; i += 4) lead += Convert3.U(cloth.P[i]);
        int count = Physics.RaycastNonAlloc(anchor + Vector3.ProjectOnPlane(lead * (1f / 12f), up) + up * offset,
            -up, hits, length, ~0, QueryTriggerInteraction.Ignore);
        RaycastHit hit = new RaycastHit();
        float nearest = length + 1f;
        for (int i = 0; i < count; ++i)
        {
            var h = hits[i];
            // Skips colliders with rigidbodies, farther hits and slopes whose normal is below 0.28
            // against up.
            if (!h.collider || h.rigidbody || h.distance >= nearest ||
                Vector3.Dot(h.normal, up) < 0.28f) continue;
            // A non-terrain hit counts only when it is the meshCollider of a PQ component above
            // it.
            if (!(h.collider is TerrainCollider))
            {
                var p = h.collider.GetComponentInParent<PQ>();
                if (!p || p.meshCollider != h.collider) continue;
            }
            nearest = h.distance;
            hit = h;
        }
        // On water, a sea plane with positive reach takes precedence over the ground hit.
        if (vessel.Splashed)
        {
            float sea = (float)vessel.mainBody.GetAltitude(anchor);
            var water = GroundPlane.Sea(true, sea, offset, length, nearest, Convert3.V3(up), r);
            if (water.Reach > 0f) return water;
        }
        // The plane point is relative to the anchor. The third value is 0.009r clamped to
        // 0.017..0.055 (0.036 for r = 4), and the fourth is 2.15r.
        return nearest <= length
            ? new GroundPlane(Convert3.V3(hit.point - anchor), Convert3.V3(hit.normal),
                Mathf.Clamp(r * 0.009f, 0.017f, 0.055f), r * 2.15f)
            : new GroundPlane();
    }

    public void FixedUpdate()
    {
        if (fault || !HighLogic.LoadedSceneIsFlight || !part || !vessel) return;
        try
        {
            // Caps the step at 0.08 s; a non-positive step skips the tick.
            float dt = Mathf.Min(Time.fixedDeltaTime, 0.08f);
            if (!(dt > 0f) || (!bound && !Bind())) return;
            int live = 0;
            foreach (var g in groups)
                if (!g.Failed)
                {
                    // A group error fails only that group. Any other exception faults the whole
                    // module and restores every native visual.
                    try { g.Fixed(this, dt); live += g.LiveCount; }
                    catch (Exception e) { g.Fail(this, e); }
                }
            activeCanopies = live;
            if (!vessel.packed && !part.packed)
            {
                // A restore is a one-time handoff once the vessel is unpacked.
                allowSaved = false;
                stored = null;
                haveDisableCheckpoint = false;
            }
        }
        catch (Exception e)
        {
            fault = true;
            Stop();
            Debug.LogWarning("[physicschute] RealChute kept native on " + part.name + ": " + e.Message);
        }
    }

    public void LateUpdate()
    {
        if (fault || !HighLogic.LoadedSceneIsFlight || !part || !vessel) return;
        foreach (var g in groups)
            if (!g.Failed)
            {
                // The live count is subtracted before Fail clears the canopies.
                try { g.Render(this); }
                catch (Exception e) { activeCanopies -= g.LiveCount; g.Fail(this, e); }
            }
    }

    void Stop()
    {
        foreach (var g in groups) g.Clear();
        activeCanopies = 0;
    }

    public void OnDisable()
    {
        // Poses are captured into a fresh node before Disabled clears the groups, so a re-enable
        // can restore them and OnSave can forward them.
        if (part && vessel && activeCanopies > 0)
        {
            var checkpoint = new ConfigNode();
            bool captured = false;
            foreach (var g in groups) captured |= g.Save(this, checkpoint);
            if (captured)
            {
                stored = checkpoint;
                allowSaved = haveDisableCheckpoint = true;
            }
        }
        foreach (var g in groups) g.Disabled();
        activeCanopies = 0;
    }

    public void OnDestroy()
    {
        // Restores native renderers and disposes the cloth before the groups are dropped.
        Stop();
        groups.Clear();
    }
}
