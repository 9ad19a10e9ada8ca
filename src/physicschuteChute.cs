/*
 * Drives a simulated fabric canopy alongside a stock ModuleParachute. The stock module still
 * decides the deployment state, and FixedUpdate maps that state to a cloth mode through either a
 * drogue route or the main continuity tracker. It then steps the matching solver with wind,
 * gravity, ground and hull contacts, and writes the result back as stock drag-cube weights and
 * persisted scalars. LateUpdate draws the canopy between physics ticks, and once laid-out fabric
 * sleeps on the ground the mesh is frozen at a body-relative anchor and saved. An exception in
 * FixedUpdate or LateUpdate goes to Fail, which stops the module and restores stock drag,
 * renderers, housing and auto-cut speed.
 */
using System;
using UnityEngine;
using physicschute;
using Cloth = physicschute.Cloth;

/// <summary>
/// Execution order 5000 makes Unity run this script's update methods after scripts with the default
/// order of zero.
/// </summary>
[DefaultExecutionOrder(5000)]
public sealed class physicschuteChute : PartModule
{

    [KSPField] public float radius = 0f;        // 0 => measure the stock deployed cube
    [KSPField] public float windEast = 0f;
    [KSPField] public float windNorth = 0f;
    [KSPField] public float gust = 0f;
    [KSPField] public bool contactDiagnostics = false;
    [KSPField] public bool stockDroguesOnly = false;
    [KSPField] public bool preserveStockHousing = false;
    [KSPField(isPersistant = true)] public bool fabricOnGround = false;
    [KSPField(isPersistant = true)] public bool mainCommitted = false;
    [KSPField] public bool collisions = true;
    [KSPField] public bool transfer = true;
    [KSPField] public bool wake = true;
    [KSPField] public bool landingAssist = true;
    [KSPField] public float touchdownSpeed = 2.0f;
    [KSPField] public bool automaticGroundCut = true;
    /// <summary>
    /// Persisted solver scalars; -1 means unknown, and Begin then derives a start value from the
    /// stock deployment state.
    /// </summary>
    [KSPField(isPersistant = true)] public float extension = -1f;
    [KSPField(isPersistant = true)] public float inflation = -1f;
    [KSPField(isPersistant = true)] public float ejectionAge = -1f;
    // Whole-chute material state; -1 when unknown.
    [KSPField(isPersistant = true)] public float droguePaidMaterial = -1f;
    [KSPField(isPersistant = true)] public float mainPaidMaterial = -1f;
    [KSPField(guiActive = true, guiName = "physicschute phase")] public string chutePhase =
        "Stowed";
    [KSPField(guiActive = true, guiName = "physicschute area", guiFormat = "F1", guiUnits = "%")]
    public float areaPct;

    // Optional external wind provider.
    public static Func<Vessel, Vector3, Vector3> Wind;

    /// <summary>
    /// Decides when the vessel counts as down, and gates both payload contacts and the automatic
    /// ground cut.
    /// </summary>
    readonly TouchdownGate touchdown = new TouchdownGate();
    readonly FlightContinuity continuity = new FlightContinuity();
    readonly WindContinuity windContinuity = new WindContinuity();
    /// <summary>
    /// Warp index from the previous tick; -1 until the first tick, so the first tick is never
    /// treated as a schedule change.
    /// </summary>
    int priorWarp = -1;
    /// <summary>
    /// True until the first simulated tick or a stow, so Begin only trusts a semi or fully deployed
    /// stock state when resuming straight after load.
    /// </summary>
    bool initial = true;
    ModuleParachute stock;
    CaseView housing;
    bool triedHousing;
    /// <summary>
    /// True while this module has zeroed the stock autoCutSpeed and holds the original value in
    /// originalAutoCut.
    /// </summary>
    bool autoManaged;
    float originalAutoCut;
    DrogueRoute drogueRoute;
    DrogueDragEnvelope drogueDrag;
    Vector3 lastWorldAnchor;
    bool haveWorldAnchor;
    int contactRejectRun;
    float contactRejectLog;
    ClothMode mode = ClothMode.Remove;
    IChutePhysics cloth;
    CanopyView view;
    Contacts contacts;
    /// <summary>
    /// Stock canopy renderers, with their enabled flags stored at the same index in wasEnabled;
    /// Conceal hides them and End puts the flags back.
    /// </summary>
    Renderer[] hidden;
    bool[] wasEnabled;
    DragCube packedCube, semiCube, fullCube;
    DragCubeList cubes;
    ModuleParachute.deploymentStates last = ModuleParachute.deploymentStates.STOWED;
    bool stopped;
    float lastTick;
    float priorDt;
    bool haveVelocity;
    Vector3 previousVelocity;
    Vector3 hardwareGravity;
    Rigidbody previousBody;
    GroundPlane ground;
    /// <summary>
    /// Canopy attachment point in part-local space; every anchor is derived from it through the
    /// part transform.
    /// </summary>
    Vector3 attachLocal;
    float anomalyClock;
    float contactLogClock;
    bool wasHolding;
    bool hullSetupLogged;
    bool hullPanelLogged;
    readonly GroundAnchor frozenAnchor = new GroundAnchor();
    /// <summary>
    /// Config keys for the saved ground snapshot, the ground sleep time and the frozen anchor.
    /// </summary>
    const string GroundKey = "awSettledPose038";
    const string GroundTimeKey = "awGroundTime039";
    const string GroundAnchorKey = "awGroundAnchor039";
    GroundSleep groundSleep;
    string storedGround;
    string storedAnchor;
    /// <summary>
    /// Set once the ground view is frozen; Process then skips simulation and LateUpdate only
    /// repositions the frozen mesh.
    /// </summary>
    bool meshFrozen;
    physicschuteLanding landing;
    internal float LandingCapacity {
        get {
            // Any of these conditions gives zero, so the landing component only gets capacity from
            // an unpacked, dynamic, relaxed (Reefed or Full) and uncut canopy.
            if (!landingAssist || stopped || cloth == null || cloth.IsPacked || !stock ||
                !part || !vessel || !part.Rigidbody || part.Rigidbody.isKinematic ||
                part.packed || vessel.packed || (mode!=ClothMode.Reefed &&
                mode!=ClothMode.Full) ||
                stock.deploymentState==ModuleParachute.deploymentStates.CUT) return 0f;
            // Capacity comes from canopy radius, current area fraction and atmospheric density.
            return DescentFlare.Capacity(cloth.Radius, cloth.Area, (float)vessel.atmDensity);
        }
    }
    internal void AddLandingForce(Vector3 force) {
        Rigidbody body=part.Rigidbody;
        // The force is applied at the vessel centre of mass, so it adds no torque; a kinematic or
        // missing body gets nothing.
        if (body && !body.isKinematic)
            body.AddForceAtPosition(force, vessel.CoM, ForceMode.Force);
    }

    // Touchdown/flare is vessel-wide: one landing component per vessel.
    void RegisterLanding() {
        // An existing registration is kept only while the component still belongs to this part's
        // current vessel; otherwise the part leaves the old one first.
        if (landing && landing.vessel==vessel) return;
        if (landing) landing.Unregister(this);
        // One physicschuteLanding is shared per vessel: an existing one is reused and a new one is
        // added only when none is found.
        landing=vessel.GetComponent<physicschuteLanding>();
        if (!landing) {
            landing=vessel.gameObject.AddComponent<physicschuteLanding>();
            landing.vessel=vessel;
        }
        landing.Register(this);
    }

    public override void OnLoad(ConfigNode node) {
        base.OnLoad(node);
        // Raw strings are held until Begin or SavePose uses them; they are not parsed here.
        storedGround = node.GetValue(GroundKey);
        storedAnchor = node.GetValue(GroundAnchorKey);
        float sleepSeconds;
        // The time is parsed with the invariant culture to match the "R" format OnSave writes; a
        // missing or unreadable value resets the sleep state.
        if (float.TryParse(node.GetValue(GroundTimeKey), System.Globalization
            .NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
            out sleepSeconds)) groundSleep.Restore(sleepSeconds);
        else groundSleep.Reset();
    }

    void SavePose() {
        // Only laid-out fabric with a live solver is snapshotted.
        if (!fabricOnGround || cloth == null || !part) return;
        try {
            Transform t = part.transform;
            Vector3 anchorPosition; Quaternion anchorRotation;
            // While the mesh is frozen and an anchor exists, the part axes are stored relative to
            // the anchor rotation; otherwise identity leaves them in world space.
            if (!meshFrozen || !frozenAnchor.TryGet(vessel.mainBody, out anchorPosition, out anchorRotation))
                anchorRotation = Quaternion.identity;
            Quaternion inverse = Quaternion.Inverse(anchorRotation);
            storedGround = SavedGround.Write(cloth, part.flightID,
                Convert3.V3(inverse * t.right), Convert3.V3(inverse * t.up),
                Convert3.V3(inverse * t.forward), true);
            // The anchor string is only refreshed while frozen, so an unfrozen canopy keeps
            // whatever anchor string was loaded.
            if (meshFrozen) storedAnchor = frozenAnchor.Write();
        } catch (Exception e) {
            // The optional wall state is best-effort. Missing/invalid ground state falls
            // back to the saved settled scalars; corrupt simulation state is never used.
            storedGround = null;
            Debug.LogWarning("[physicschute] skipped optional ground snapshot: " + e.Message);
        }
    }
    public override void OnSave(ConfigNode node) {
        base.OnSave(node);
        // Nothing extra is written unless fabric is on the ground; SavePose runs first so the
        // snapshot matches this moment.
        if (!fabricOnGround) return;
        SavePose();
        if (!string.IsNullOrEmpty(storedGround)) node.SetValue(GroundKey, storedGround, true);
        // The sleep time is always written when on the ground, using round-trip format so
        // reloading restores the exact float.
        node.SetValue(GroundTimeKey, groundSleep.Elapsed.ToString("R",
            System.Globalization.CultureInfo.InvariantCulture), true);
        // The anchor is only written while sleeping, because Begin only reads it when the loaded
        // sleep state says sleeping.
        if (groundSleep.Sleeping && !string.IsNullOrEmpty(storedAnchor))
            node.SetValue(GroundAnchorKey, storedAnchor, true);
    }

    public override void OnStart(StartState state) {
        base.OnStart(state);
        if (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor) return;
        // Parts that also carry a RealChute module, or no ModuleParachute, are left fully to other
        // code by stopping here.
        if (part.Modules.Contains("RealChuteModule") ||
            part.Modules.Contains("RealChuteFAR")) { stopped = true; return; }
        stock = part.FindModuleImplementing<ModuleParachute>();
        if (stock == null) { stopped = true; return; }
        last = stock.deploymentState;
        // Drogue parts get a DrogueRoute restored from the persisted commit flag; other parts
        // restore the main continuity tracker from the same flag.
        bool isDrogue = DrogueRoute.IsDrogue(part.partInfo == null ?
            part.name : part.partInfo.name);
        if (isDrogue) {
            if (stockDroguesOnly) { stopped=true; return; }
            drogueRoute=new DrogueRoute();
            drogueRoute.Restore(mainCommitted);
            drogueDrag=new DrogueDragEnvelope();

        } else {
            continuity.Restore(mainCommitted);
        }
        EnsureHousing();
        // In flight the stock automatic cut is disabled so the touchdown gate here decides cuts;
        // the original speed is kept for RestoreAutoCut.
        if (HighLogic.LoadedSceneIsFlight) {
            originalAutoCut = stock.autoCutSpeed;
            stock.autoCutSpeed = 0f;
            autoManaged = true;
        }
    }
    void EnsureHousing() {
        // Housing setup is tried once per open/close cycle; a failure leaves the stock housing and
        // is not retried until CloseHousing.
        if (housing != null || triedHousing || !stock || !part) return;
        triedHousing = true;
        if (preserveStockHousing) return;
        try {
            housing = new CaseView(part, stock);
            // A restored housing starts open if the chute was cut, ejection had run at least 0.09,
            // or lines had paid out.
            housing.SetOpen(stock.deploymentState == ModuleParachute.deploymentStates.CUT ||
                ejectionAge >= 0.09f || extension > 0f);
        } catch (Exception e) {
            Debug.LogWarning("[physicschute] original housing retained: " + e.Message);
        }
    }
    void CloseHousing() {
        if (housing != null) { housing.Dispose(); housing = null; }
        // Clearing triedHousing lets the next Process call build the housing again.
        triedHousing = false;
    }
    void RestoreAutoCut() {
        if (autoManaged && stock) stock.autoCutSpeed = originalAutoCut;
        autoManaged = false;
    }

    void Begin(Vector3 flow) {
        Transform canopy = part.FindModelTransform(stock.canopyName);
        Transform cover = string.IsNullOrEmpty(stock.capName) ? null : part.FindModelTransform(stock.capName);
        // The canopy renderers are hidden wholesale, so the canopy must not be the part root and
        // the cap must not be the canopy or sit under it, or they would vanish too.
        if (!canopy || canopy == part.transform || (cover && (cover == canopy || cover.IsChildOf(canopy))))
            throw new InvalidOperationException("stock canopy has no safely isolated renderer hierarchy");
        hidden = canopy.GetComponentsInChildren<Renderer>(true);
        if (hidden.Length == 0) throw new InvalidOperationException("stock canopy renderer not found");
        wasEnabled = new bool[hidden.Length];
        // Original enabled flags are recorded so End can restore exactly what was visible.
        for (int i = 0; i < hidden.Length; i++) wasEnabled[i] = hidden[i] && hidden[i].enabled;

        Vector3 gap = part.transform.InverseTransformPoint(canopy.position);
        // The canopy offset is only used when within about 1.22 m of the part origin (squared
        // 1.5); farther offsets fall back to the origin.
        attachLocal = gap.sqrMagnitude < 1.5f ? gap : Vector3.zero;

        cubes = part.DragCubes;
        packedCube = semiCube = fullCube = null;
        for (int i = 0; i < cubes.Cubes.Count; i++) {
            var c = cubes.Cubes[i];
            // Cube names are matched case-insensitively, and PACKED or STOWED both count as the
            // packed cube; all three cubes are required.
            switch (c.Name.ToUpperInvariant()) {
                case "PACKED":
                case "STOWED": packedCube = c; break;
                case "SEMIDEPLOYED": semiCube = c; break;
                case "DEPLOYED": fullCube = c; break;
            }
        }
        if (packedCube == null || semiCube == null || fullCube == null)
            throw new InvalidOperationException("unsupported drag cubes");

        // The deployed area is floored so the reef ratio below cannot divide by zero.
        double stockDeployedArea = Math.Max(0.0001, stock.areaDeployed);
        double stockSemiArea = stock.areaSemi;
        float r = radius > 0f ? radius : Mathf.Max(fullCube.Size.x, fullCube.Size.z) * 0.5f;
        // The negated range test also rejects NaN; e.g. a deployed cube 9 m wide gives r = 4.5,
        // while 50 m falls outside and becomes 4.15.
        if (!(r >= 0.75f && r <= 20f)) r = 4.15f;
        float reef = (float)(stockSemiArea / stockDeployedArea);
        string partName = part.partInfo == null ? part.name : part.partInfo.name;
        float reefRadius = FlightContinuity.ReefRadius(reef,
            partName=="parachuteDrogue" || partName=="radialDrogue");
        Vector3 dir = flow.sqrMagnitude > 0.001f ? flow.normalized : (Vector3)vessel.upAxis;
        // Precedence groups this as (initial and semi or fully deployed) or fabricOnGround, so
        // ground fabric always counts as relaxed.
        bool alreadyRelaxed = initial &&
            (last == ModuleParachute.deploymentStates.SEMIDEPLOYED ||
             last == ModuleParachute.deploymentStates.DEPLOYED) || fabricOnGround;
        float startExtension = extension >= 0f ? extension : alreadyRelaxed ? 1f : 0f;
        float startInflation = inflation >= 0f ? inflation :
            alreadyRelaxed ? (last == ModuleParachute.deploymentStates.DEPLOYED ? 1f : reefRadius) : 0f;
        if (drogueRoute!=null) {
            cloth = new DrogueSolver(r, reefRadius, part.flightID, Convert3.V3(dir),
                startExtension, startInflation);
            // Drogue drag is seeded from an area-like value, so the reef radius is squared; e.g.
            // reefRadius 0.5 starts at 0.25.
            drogueDrag.Reset(alreadyRelaxed ?
                (last==ModuleParachute.deploymentStates.DEPLOYED ?
                 1f : reefRadius*reefRadius) : 0f);
        } else {
            cloth = new Cloth(r, reefRadius, part.flightID, Convert3.V3(dir),
                startExtension, startInflation);
        }
        // The ejection axis points from the part origin to the canopy when that offset is over
        // about 7 cm (squared 0.005), else along the part's up.
        Vector3 axis = gap.sqrMagnitude > 0.005f ?
            part.transform.TransformDirection(gap).normalized : part.transform.up;
        // Radial parts eject outward, away from the parent, in the parent's horizontal plane
        // instead.
        if (partName=="radialDrogue" || partName=="parachuteRadial") {
            if (part.parent) {
                Vector3 outward=Vector3.ProjectOnPlane((part.transform.position-
                    part.parent.transform.position), part.parent.transform.up);
                if (outward.sqrMagnitude>0.01f) axis=outward.normalized;
            }
        }
        cloth.EjectionAxis = Convert3.V3(axis).Unit(Convert3.V3(dir));
        // Ground fabric restores with its saved ejection age or 0.57; any partial extension or
        // inflation uses 0.57; otherwise only a saved age is replayed.
        if (fabricOnGround) cloth.RestorePose(ejectionAge>=0f ? ejectionAge : 0.57f, true);
        else if (startExtension > 0f || startInflation > 0f) cloth.RestorePose(0.57f, false);
        else if (ejectionAge >= 0f) cloth.RestorePose(ejectionAge, false);
        DrogueSolver drogue=cloth as DrogueSolver;
        if (drogue!=null && droguePaidMaterial>=0f)
            drogue.RestoreMaterial(droguePaidMaterial);
        if (drogue==null) {
            float mainMaterial=mainPaidMaterial;
            // With no saved main material and fully extended fabric on the ground, a committed or
            // cut main is assumed fully paid and otherwise reefed.
            if (mainMaterial<0f && fabricOnGround && startExtension>=0.999f)
                mainMaterial=mainCommitted || last==ModuleParachute.deploymentStates.CUT ?
                             1f : reefRadius;
            if (mainMaterial>=0f) ((Cloth)cloth).RestoreMaterial(mainMaterial);
        }

        if (fabricOnGround && !string.IsNullOrEmpty(storedGround)) {
            Transform wt = part.transform;
            // The snapshot is read against the current part axes; on rejection the solver keeps
            // the scalar restore from above.
            bool settled = SavedGround.Read(cloth, storedGround, part.flightID,
                Convert3.V3(wt.right), Convert3.V3(wt.up), Convert3.V3(wt.forward), true);
            Debug.Log("[physicschute] ground snapshot " + (settled ? "restored" : "ignored; scalar recovery"));
            // A sleeping state without a usable snapshot cannot be frozen, so the sleep and its
            // anchor are dropped; the snapshot string is used once only.
            if (!settled && groundSleep.Sleeping) { groundSleep.Reset(); storedAnchor = null; }
            storedGround = null;
        } else if (groundSleep.Sleeping) { groundSleep.Reset(); storedAnchor = null; }
        // The frozen anchor is rebuilt relative to the current body only when the sleep state
        // survived.
        if (groundSleep.Sleeping) frozenAnchor.Read(vessel.mainBody, storedAnchor);
        contacts = new Contacts();
        view = new CanopyView(part, housing, cover);
        Debug.Log("[physicschute] started version=0.3.9 " + part.name +
                  "; radius " + r + " m; reef " + reefRadius +
                  (drogueRoute!=null ? "; solver=drogue-038" : "; solver=main-038") +
                  "; housing=" + (housing==null ? "stock/mod-supplied" : "physicschute"));
        FlightTelemetry.Snapshot(part, stock, cloth, fabricOnGround ? "restore-ground-fabric" : "begin");
    }

    /// <summary>
    /// Called every tick and frame so stock code re-enabling the canopy renderers is overridden
    /// again.
    /// </summary>
    void Conceal() { for (int i = 0; i < hidden.Length; i++) if (hidden[i]) hidden[i].enabled = false; }

    void End(bool restore) {
        if (view != null) { view.Dispose(); view = null; }
        // Renderer flags are restored from wasEnabled, skipping renderers that were destroyed
        // meanwhile.
        if (hidden != null && wasEnabled != null)
            for (int i = 0; i < hidden.Length; i++) if (hidden[i]) hidden[i].enabled = wasEnabled[i];
        hidden = null; wasEnabled = null;
        cloth = null;
        meshFrozen = false;
        if (contacts != null) contacts.Dispose();
        contacts = null;
        areaPct = 0f;
        chutePhase = "Stowed";
        haveVelocity = false;
        haveWorldAnchor = false;
        contactRejectRun = 0;
        previousBody = null;
        ground = new GroundPlane();
        windContinuity.Reset();
        hullSetupLogged = hullPanelLogged = false;
        if (landing) landing.Unregister(this);
        landing=null;
        // With restore, drag cubes are reset to the stock state: full packed weight unless semi or
        // fully deployed, then one cube weighted 1.
        if (restore && stock && cubes != null && packedCube != null && semiCube != null && fullCube != null) {
            SetWeights(stock.deploymentState == ModuleParachute.deploymentStates.SEMIDEPLOYED ||
                       stock.deploymentState == ModuleParachute.deploymentStates.DEPLOYED ? 0 : 1,
                       stock.deploymentState == ModuleParachute.deploymentStates.SEMIDEPLOYED ? 1 : 0,
                       stock.deploymentState == ModuleParachute.deploymentStates.DEPLOYED ? 1 : 0);
        }
        cubes = null;
    }

    /// <summary>
    /// stopped is set before cleanup so FixedUpdate and LateUpdate make no further calls even if
    /// End throws.
    /// </summary>
    void Fail(Exception ex) {
        FlightTelemetry.Snapshot(part, stock, cloth,
            drogueRoute==null ? "fallback-exception" : "drogue-fallback " + ex.Message);
        stopped = true;
        Debug.LogError("[physicschute] fallback to stock on " + name + ": " + ex);
        try { End(true); } catch (Exception e) { Debug.LogWarning("[physicschute] fallback cleanup: " + e.Message); }
        finally { CloseHousing(); RestoreAutoCut(); }
    }

    void SetWeights(float stowed, float semi, float full) {
        // Each cube is only written when its weight differs, so unchanged ticks make no
        // SetCubeWeight calls.
        if (packedCube.Weight != stowed) cubes.SetCubeWeight(packedCube.Name, stowed);
        if (semiCube.Weight != semi) cubes.SetCubeWeight(semiCube.Name, semi);
        if (fullCube.Weight != full) cubes.SetCubeWeight(fullCube.Name, full);
    }

    Vector3 GetWind(Vector3 anchor) {
        Vector3 v = Vector3.zero;
        // An external provider, if set, supplies base wind; configured east, north and gust values
        // are added on top.
        if (Wind != null) v = Wind(vessel, anchor);
        if (windEast != 0f || windNorth != 0f || gust != 0f) {
            Vector3 up = vessel.upAxis;
            // East is the body axis crossed with local up, and north completes the horizontal
            // frame.
            Vector3 east = Vector3.Cross(vessel.mainBody.transform.up, up).normalized;
            Vector3 north = Vector3.Cross(up, east);
            // A per-part phase offset from flightID keeps gusts on different chutes out of step.
            float t = Time.fixedTime + part.flightID % 257 * 0.071f;
            // Gusts swing east by ±gust and north by ±0.6 gust at different rates; e.g. gust 5
            // with windEast 3 ranges from -2 to 8 m/s east.
            v += east * (windEast + gust * Mathf.Sin(t * 1.31f)) +
                 north * (windNorth + 0.6f * gust * Mathf.Sin(t * 2.17f));
        }
        // The total wind is capped at 200 m/s.
        return Vector3.ClampMagnitude(v, 200f);
    }

    void SampleWake(Vector3 anchor, Vector3 flow, Rigidbody rb, float dt) {
        // Without wake, with lines under 65% paid out, or with a flow under about 1.73 m/s, all 48
        // shade values fade toward zero.
        if (!wake || cloth.Lines < 0.65f || flow.sqrMagnitude < 3f) {
            for (int i = 0; i < 48; i++)
                cloth.Shade[i] = Mathf.Lerp(cloth.Shade[i], 0f, dt * 2f);
            return;
        }
        Vector3 back = -flow.normalized;
        if (back.sqrMagnitude < 0.5f) return;
        for (int i = 0; i < 48; i += 4) {
            // One ray per four rim points is cast downstream, up to three canopy radii long.
            int n = Physics.RaycastNonAlloc(anchor + Convert3.U(cloth.P[432 + i]), back,
                wakeHits, cloth.Radius * 3f, ~0, QueryTriggerInteraction.Ignore);
            float shade = 0f;
            for (int j = 0; j < n; j++) {
                // Only other rigidbodies cast shade, and a closer hit gives more: with radius 4 a
                // hit at 6 m of the 12 m range gives 0.5.
                if (!wakeHits[j].rigidbody || wakeHits[j].rigidbody == rb) continue;
                shade = Mathf.Max(shade, 1f - wakeHits[j].distance / (cloth.Radius * 3f));
            }
            for (int k = 0; k < 4; k++)
                cloth.Shade[i + k] = Mathf.Lerp(cloth.Shade[i + k], shade * 0.68f, dt * 2.1f);
        }
    }

    Vector3 Bias(Vector3 flow, Vector3 anchor) {
        // Flow is biased only when the stock module has a positive spread angle and a symmetry
        // count of at least one.
        if (stock.spreadAngle <= 0f || stock.symmetryCount < 1) return flow;
        // The anchor's offset from the CoM across the flow sets the sideways push; an anchor on
        // the flow line gets no bias.
        Vector3 radial = Vector3.ProjectOnPlane(anchor - vessel.CoM, flow.normalized);
        if (radial.sqrMagnitude < 1e-3f) return flow;
        // The angle is capped at 24 degrees and faded in over the first 8 m/s; e.g. 30 degrees at
        // 4 m/s adds tan 24° × 0.5 ≈ 0.22 sideways, then the magnitude is restored.
        float angle = Mathf.Min(24f, stock.spreadAngle) * Mathf.Deg2Rad;
        return (flow.normalized + radial.normalized * Mathf.Tan(angle) *
                Mathf.Clamp01(flow.magnitude / 8f)).normalized * flow.magnitude;
    }

    GroundPlane ProbeGround(Vector3 anchor) {
        if (!collisions || !vessel.mainBody) return new GroundPlane();
        Vector3 up = vessel.upAxis;
        if (up.sqrMagnitude < 0.5f) return new GroundPlane();
        Vector3 center = Vector3.zero;
        // The mean of twelve rim points sets the horizontal offset of the probe ray under the
        // canopy.
        for (int i = 432; i < 480; i += 4) center += Convert3.U(cloth.P[i]);
        center *= 1f / 12f;
        Vector3 radialOffset = Vector3.ProjectOnPlane(center, up);
        float r = cloth.Radius;
        // The ray starts above the anchor and sweeps down; for radius 4 it starts 1.32 m up and is
        // 14.92 m long.
        float baseOutset = Mathf.Max(0.65f, 0.33f * r);
        float sweep = 3.4f * r + baseOutset;
        int count = Physics.RaycastNonAlloc(anchor + radialOffset + up * baseOutset, -up,
            groundHits, sweep, ~0, QueryTriggerInteraction.Ignore);
        float best = sweep + 1f;
        RaycastHit nearest = new RaycastHit();
        for (int i = 0; i < count; i++) {
            RaycastHit h = groundHits[i];
            // Hits on rigidbodies, farther hits and surfaces steeper than about 74 degrees from up
            // are skipped.
            if (!h.collider || h.rigidbody || h.distance >= best || Vector3.Dot(h.normal, up) < 0.28f) continue;
            // Non-terrain colliders count only when they are the meshCollider of a PQ found in
            // their parents.
            if (!(h.collider is TerrainCollider)) {
                PQ scenery = h.collider.GetComponentInParent<PQ>();
                if (!scenery || scenery.meshCollider != h.collider) continue;
            }
            best = h.distance; nearest = h;
        }
        // A splashed vessel uses a sea plane at the anchor's altitude when GroundPlane.Sea gives a
        // positive reach; otherwise the terrain hit is still tried.
        if (vessel.Splashed) {
            double waterAltitude = vessel.mainBody.GetAltitude(anchor);
            GroundPlane sea = GroundPlane.Sea(true, (float)waterAltitude,
                baseOutset, sweep, best, Convert3.V3(up), r);
            if (sea.Reach > 0f) return sea;
        }
        if (best <= sweep)
            return new GroundPlane(Convert3.V3(nearest.point - anchor), Convert3.V3(nearest.normal),
                Mathf.Clamp(r * 0.009f, 0.017f, 0.055f), r * 2.15f, false);
        // A default plane is returned when nothing qualifies; callers treat only a positive Reach
        // as usable.
        return new GroundPlane();
    }

    static FlightStage Phase(ModuleParachute.deploymentStates s) {
        switch (s) {
            case ModuleParachute.deploymentStates.CUT: return FlightStage.Cut;
            case ModuleParachute.deploymentStates.DEPLOYED: return FlightStage.Full;
            case ModuleParachute.deploymentStates.SEMIDEPLOYED: return FlightStage.Semi;
            case ModuleParachute.deploymentStates.ACTIVE: return FlightStage.Active;
            default: return FlightStage.Stowed;
        }
    }

    void Process() {
        if (!stock || !vessel || !part) return;
        EnsureHousing();
        if (!autoManaged) {
            originalAutoCut = stock.autoCutSpeed;
            stock.autoCutSpeed = 0f;
            autoManaged = true;
        }
        ModuleParachute.deploymentStates state = stock.deploymentState;
        ModuleParachute.deploymentStates previous = last;
        // Once frozen, only cut handling runs: a new cut forces packed drag, and a landed, slow
        // vessel may still be cut automatically.
        if (meshFrozen && state != ModuleParachute.deploymentStates.STOWED) {
            if (state == ModuleParachute.deploymentStates.CUT &&
                previous != ModuleParachute.deploymentStates.CUT)
                SetWeights(1f, 0f, 0f);
            if (state != ModuleParachute.deploymentStates.CUT && automaticGroundCut &&
                vessel.LandedOrSplashed && !vessel.packed && !part.packed &&
                touchdown.AllowsCut(((Vector3)vessel.srf_velocity).magnitude, cloth.Relaxed))
                stock.CutParachute();
            last = state;
            return;
        }
        // A non-positive step is skipped; rawDt keeps the real step for schedule detection while
        // the solver step is capped at 0.08 s.
        float dt = Time.fixedDeltaTime;
        if (dt <= 0f) return;
        float rawDt = dt;
        dt = Mathf.Min(dt, 0.08f);
        Rigidbody rb = part.Rigidbody;
        // On rails, packed, or without a dynamic body, physics is held and drag weights are left
        // alone.
        bool holdPhysics = vessel.packed || part.packed || !rb || rb.isKinematic;
        Vector3 anchor = part.transform.TransformPoint(attachLocal);
        Vector3 anchorVelocity = (Vector3)vessel.srf_velocity;
        // The bound also fails for NaN or infinity; a bad velocity falls back to the previous one,
        // or zero.
        bool finiteVelocity = anchorVelocity.sqrMagnitude < 1e12f;
        if (!finiteVelocity) anchorVelocity = haveVelocity ? previousVelocity : Vector3.zero;
        // The anchor's own velocity adds rotation about the CoM, ω × r.
        if (rb)
            anchorVelocity += Vector3.Cross(rb.angularVelocity, anchor - vessel.CoM);
        float agl = physicschuteLanding.Height(vessel);
        // An unusable velocity reads as 999 so the speed gates treat it as fast.
        float speed = finiteVelocity ? anchorVelocity.magnitude : 999f;
        float fall = finiteVelocity ?
            Mathf.Abs(Vector3.Dot(anchorVelocity, vessel.upAxis)) : 999f;
        if (cloth!=null) ground=ProbeGround(anchor); else ground=default(GroundPlane);
        // The plane distance is measured at the anchor origin; infinity when no plane is in reach.
        float planeDistance=ground.Reach>0f ? ground.Distance(default(V)) :
            float.PositiveInfinity;
        // Near the surface means within 4.8 m by plane, height above ground or splashed altitude,
        // allowing the plane up to 0.45 m above the anchor.
        bool continuityGate=(ground.Reach>0f && planeDistance>=-0.45f &&
            planeDistance<4.8f) || (agl>=0f && agl<4.8f) ||
            (vessel.Splashed && Math.Abs(vessel.altitude)<4.8);
        // After a load with fabric already down, the touchdown gate is latched again when near the
        // surface and falling under 1.2 m/s.
        if (fabricOnGround && vessel.LandedOrSplashed && continuityGate && fall<1.2f)
            touchdown.Restore(true);
        bool grounded = touchdown.Tick(dt, vessel.LandedOrSplashed, continuityGate, fall);
        bool payloadContacts=grounded && (cloth!=null && cloth.PayloadVisible || fabricOnGround);
        bool drogueTick=drogueRoute!=null;
        // Precedence makes this (grounded and not cut) or payload contacts, so cut fabric already
        // on the ground keeps holding.
        bool hold=grounded && state!=ModuleParachute.deploymentStates.CUT || payloadContacts;
        bool settled=groundSleep.Sleeping && fabricOnGround &&
            state != ModuleParachute.deploymentStates.STOWED;
        // Leaving both hold and settled clears any sleep progress and frozen anchor.
        if (!hold && !settled) { groundSleep.Reset(); frozenAnchor.Reset(); storedAnchor=null; }
        ClothMode next=drogueTick
            ? drogueRoute.Tick(Phase(state), holdPhysics, hold, dt)
            : continuity.Tick(Phase(state), holdPhysics, hold, dt).Mode;
        int warp=TimeWarp.CurrentRateIndex;
        // A warp index change, or a raw step changing by over 0.0038 s, marks a discontinuity that
        // resets wind smoothing and velocity history below.
        bool scheduleChanged=priorWarp>=0 && (warp!=priorWarp || Mathf.Abs(rawDt-priorDt)>0.0038f);
        priorWarp=warp; priorDt=rawDt;
        if (next!=mode || state!=previous ||
            (scheduleChanged && cloth!=null))
            FlightTelemetry.Snapshot(part, stock, cloth, (scheduleChanged ? "warp/scheduling" :
                state==ModuleParachute.deploymentStates.CUT ?
                "stock-cut-external-or-failure" : "transition") +
                " " + previous + "/" + mode + "=>" + state + "/" + next);
        // A settled canopy is forced to Ground after logging, so telemetry shows the mode the
        // route chose.
        if (settled) next=ClothMode.Ground;
        mode = next;
        last = state;
        mainCommitted=drogueTick ? drogueRoute.Committed : continuity.MainCommitted;
        // Hold, or unsettled Ground while on rails, pauses the solver and drops velocity and
        // anchor history; wasHolding makes the next live tick restart smoothing.
        if (mode == ClothMode.Hold || (mode==ClothMode.Ground && !settled &&
            (vessel.packed || part.packed))) {
            wasHolding = true;
            haveVelocity = false;
            haveWorldAnchor = false;
            contactRejectRun = 0;
            return;
        }
        // Stowing tears the canopy down and resets every persisted value to unknown, so the next
        // deployment starts fresh.
        if (mode == ClothMode.Remove) {
            if (cloth != null) End(true);
            if (housing!=null) housing.SetOpen(state==ModuleParachute.deploymentStates.CUT);
            extension = inflation = ejectionAge = -1f;
            mainPaidMaterial = droguePaidMaterial = -1f;
            storedGround = storedAnchor = null;
            groundSleep.Reset(); frozenAnchor.Reset();
            fabricOnGround = false;
            touchdown.Restore(false);
            initial = false;
            wasHolding = false;
            return;
        }
        // Drogue work takes a slice of a per-frame budget shared by all drogues; settled drogues
        // take none.
        DrogueWorkSlice drogueWork=drogueTick && !settled ?
            DroguePhysicsBudget.Enter(Time.frameCount, Time.fixedTime) :
            new DrogueWorkSlice();
        if (cloth == null) {
            // Begin moves attachLocal, so the anchor is recomputed and the ground probe redone,
            // which was skipped while cloth was null.
            Begin(GetWind(anchor) - anchorVelocity);
            anchor = part.transform.TransformPoint(attachLocal);
            ground = ProbeGround(anchor);
        }
        if (settled && groundSleep.Sleeping) {
            Vector3 settledAnchor; Quaternion settledOrientation;
            // A sleeping canopy is drawn at its body-relative anchor with an empty plane, or at
            // the live anchor and plane when no anchor exists.
            bool haveAnchor=frozenAnchor.TryGet(vessel.mainBody,
                out settledAnchor, out settledOrientation);
            Vector3 visualAnchor=haveAnchor ? settledAnchor : anchor;
            GroundPlane visualGround=haveAnchor ? new GroundPlane() : ground;
            FreezeGround(visualAnchor, visualGround, null);
            if (state == ModuleParachute.deploymentStates.CUT && !holdPhysics)
                SetWeights(1f, 0f, 0f);
            return;
        }
        Vector3 wind = GetWind(anchor);
        Vector3 flow = wind - anchorVelocity;
        bool draggedHold = wasHolding;
        wasHolding = false;
        // Positions past 1e8 m or flows past 1e6 m/s, NaN included, throw so Fail reverts to
        // stock.
        if (!(anchor.sqrMagnitude<1e16f && flow.sqrMagnitude<1e12f))
            throw new InvalidOperationException("non-finite flight pose or flow");
        // A large anchor jump matching a scene rebase is detected so smoothing and history restart
        // instead of seeing a leap.
        bool sceneRebased=haveWorldAnchor && GroundPlane.SceneRebased(Convert3.V3(lastWorldAnchor),
            Convert3.V3(anchor), Convert3.V3(anchorVelocity), dt);
        lastWorldAnchor=anchor; haveWorldAnchor=true;
        // Wind smoothing restarts on any discontinuity instead of blending across it.
        Vector3 aerodynamicWind=Convert3.U(windContinuity.Sample(Convert3.V3(flow), dt,
            scheduleChanged || draggedHold || sceneRebased || !finiteVelocity));
        initial = false;
        bool isRelaxed = mode == ClothMode.Reefed || mode == ClothMode.Full;
        if (isRelaxed && !holdPhysics && landingAssist) RegisterLanding();
        float densityForPhysics = Mathf.Clamp((float)vessel.atmDensity, 0f, 150f);
        SampleWake(anchor, aerodynamicWind, rb, dt);
        // A previous velocity is only trusted from the same body with no hold, rebase or schedule
        // change in between.
        bool observedVelocity = haveVelocity && previousBody == rb && !holdPhysics &&
            !draggedHold && !scheduleChanged && !sceneRebased;
        Vector3 fabricBeforeVelocity = observedVelocity ? previousVelocity : anchorVelocity;
        // Support motion is the trapezoid displacement over the step, e.g. 10 then 12 m/s over
        // 0.02 s gives 0.22 m, passed through StableDelta.
        V supportVelocity = holdPhysics || draggedHold || scheduleChanged ||
            sceneRebased ? default(V) :
            GroundPlane.StableDelta(Convert3.V3((fabricBeforeVelocity +
            anchorVelocity) * (0.5f*dt)), dt);
        // Host acceleration is a finite difference with dt floored at 0.006 s and capped at 20;
        // e.g. 10→12 m/s over 0.02 s is 100, clamped to 20.
        Vector3 hostAcceleration = observedVelocity ?
            Vector3.ClampMagnitude((anchorVelocity - fabricBeforeVelocity) /
            Mathf.Max(0.006f,dt), 20f) : Vector3.zero;
        previousVelocity = anchorVelocity;
        previousBody = rb;
        haveVelocity = !holdPhysics;
        // Contacts need a live body; a Ground canopy keeps them even while holding.
        bool useContacts = collisions && ((rb && !holdPhysics) || mode==ClothMode.Ground);
        if (useContacts) {
            if (drogueTick) contacts.BeginDrogueTick(drogueWork);
            contacts.Prepare(cloth, anchor, rb, dt, transfer,
                Convert3.U(supportVelocity), part, !isRelaxed);
        }
        // While not relaxed, log hull contact candidates once, and again when panel
        // candidates first appear.
        if (!isRelaxed && (!hullSetupLogged || (useContacts && !hullPanelLogged &&
            contacts.PanelCandidateCount>0))) {
            int hullCandidates=useContacts ? contacts.HullCandidateCount : 0;
            int panelCandidates=useContacts ? contacts.PanelCandidateCount : 0;
            FlightTelemetry.Snapshot(part, stock, cloth, "ground contact; hullCandidates=" +
                                     hullCandidates + "; panelCandidates=" + panelCandidates);
            hullSetupLogged=true;
            if (panelCandidates>0) hullPanelLogged=true;
        }
        cloth.MountSide = Convert3.V3(part.transform.right);
        // Host acceleration is subtracted from local gravity, giving the gravity felt in the
        // part's accelerating frame.
        Vector3 gravityAcceleration = (Vector3)FlightGlobals.getGeeForceAtPosition(anchor) -
                                      hostAcceleration;
        bool full = mode == ClothMode.Full;
        Vector3 biasedWind = Bias(aerodynamicWind, anchor);
        // Wind, gravity, density and step are checked before stepping; any breach throws and
        // reverts to stock.
        if (!(biasedWind.sqrMagnitude<1e12f && gravityAcceleration.sqrMagnitude<1e8f &&
            densityForPhysics>=0f && densityForPhysics<=150f && dt>0f && dt<=0.08001f))
            throw new InvalidOperationException((drogueTick ? "drogue" : "main") +
                "-fallback/non-finite solver boundary");
        Vector3 clampedGravity = Vector3.ClampMagnitude(gravityAcceleration, 30f);
        // The drawn gravity is low-pass filtered; at dt 0.02 each tick moves it about 8.6% toward
        // the new value, or snaps after a discontinuity.
        hardwareGravity=observedVelocity ?
            Vector3.Lerp(hardwareGravity, clampedGravity, 1f-Mathf.Exp(-dt*4.5f)) :
            clampedGravity;
        int rejectedBefore=cloth.RejectedContactSteps;
        // Contacts go to the solver only when there is at least one candidate.
        cloth.Step(dt, Convert3.V3(biasedWind), densityForPhysics,
            Convert3.V3(gravityAcceleration), full,
            useContacts && contacts.CandidateCount > 0 ? contacts : null, !isRelaxed, ground,
            supportVelocity);
        // An area outside 0 to 1, NaN included, aborts to stock.
        if (!(cloth.Area>=0f && cloth.Area<=1f))
            throw new InvalidOperationException("non-finite canopy");
        // Rejected contact substeps are logged at most every 1.5 s, and six rejecting ticks in a
        // row while relaxed force a fallback.
        contactRejectLog -= dt;
        if (cloth.RejectedContactSteps != rejectedBefore) {
            contactRejectRun++;
            if (contactRejectLog <= 0f) {
                FlightTelemetry.Snapshot(part, stock, cloth, "contact-envelope rejected substep" +
                    (useContacts ? ContactCounts() : ""));
                contactRejectLog = 1.5f;
            }
            if (isRelaxed && contactRejectRun >= 6)
                throw new InvalidOperationException("repeated implausible contact geometry");
        } else contactRejectRun = 0;
        extension = cloth.Lines; inflation = cloth.Fill; ejectionAge = cloth.EjectAge;
        areaPct = 100f * cloth.Area;
        if (drogueTick)
            droguePaidMaterial=((DrogueSolver)cloth).PaidMaterialFill;
        else
            mainPaidMaterial=((Cloth)cloth).PaidMaterialFill;
        // Fabric only counts as on the ground outside the relaxed modes and once the payload is
        // visible.
        fabricOnGround = !isRelaxed && cloth.PayloadVisible;
        if (housing!=null)
            housing.SetOpen(cloth.LidReleased || state==ModuleParachute.deploymentStates.CUT);
        // Ground fabric is cut only before relaxing, off rails, and when the touchdown gate
        // accepts speed and relaxation.
        if (!isRelaxed && state!=ModuleParachute.deploymentStates.CUT && automaticGroundCut &&
            fabricOnGround && touchdown.AllowsCut(speed, cloth.Relaxed) && !holdPhysics) {
            FlightTelemetry.Snapshot(part, stock, cloth, "automatic-verified-ground-cut");
            stock.CutParachute();
        }
        chutePhase = !isRelaxed ? cloth.Relaxed > 0.98f ? "Laid out" : "Settling" :
            !cloth.LidReleased ? "Unlocking lid" : !cloth.PayloadVisible ? "Lid jettison" :
            cloth.IsPacked ? "Tied pack ejection" : cloth.Lines < 0.999f ? "Line payout" :
            !cloth.TiesReleased ? "Lines taut" : cloth.TiesElapsed < 0.22f ? "Packing bands release" :
            !full ? "Reefed / filling" : "Opening / open";
        // Main weights come from the solver; a cut while settling forces packed drag, and while
        // not full the full weight moves into the semi cube.
        float packedWeight, semiWeight, fullWeight;
        if (drogueTick) {
            drogueDrag.Weights(cloth.Area, cloth.Reef, full,
                !isRelaxed && state==ModuleParachute.deploymentStates.CUT, dt,
                out packedWeight, out semiWeight, out fullWeight);
        } else {
            ((Cloth)cloth).Weights(out packedWeight, out semiWeight, out fullWeight);
            if (!isRelaxed && state==ModuleParachute.deploymentStates.CUT) {
                packedWeight=1f; semiWeight=fullWeight=0f;
            } else if (!full) {
                semiWeight += fullWeight; fullWeight = 0f;
            }
        }
        if (!holdPhysics) SetWeights(packedWeight, semiWeight, fullWeight);
        if (drogueTick && useContacts) contacts.CommitDrogueReactions();
        // Main chutes add a lateral wind force at the CoM; e.g. density 1.2, 10 m/s, radius 4,
        // area 0.8 gives about 0.068 times the slip vector, capped at 1.2 × mass.
        if (!drogueTick && transfer && isRelaxed && !holdPhysics && densityForPhysics > 0f &&
            wind.sqrMagnitude > 0.01f && aerodynamicWind.sqrMagnitude > 6f) {
            Vector3 up = vessel.upAxis;
            Vector3 slip = Convert3.U(WindSlip.Lateral(Convert3.V3(wind),
                Convert3.V3(flow), Convert3.V3(up)));
            Vector3 force = slip * (0.00014f * densityForPhysics * aerodynamicWind.magnitude *
                                    Mathf.PI * cloth.Radius * cloth.Radius * cloth.Area);
            rb.AddForceAtPosition(Vector3.ClampMagnitude(force, rb.mass * 1.2f), vessel.CoM,
                                  ForceMode.Force);
        }
        anomalyClock -= dt;
        // A fully open canopy under 43% area at speed is logged at most every 3.5 s.
        if (mode==ClothMode.Full && densityForPhysics>0.05f && speed>5f &&
            cloth.Lines>0.99f && cloth.TiesElapsed>1.5f &&
            cloth.Area<0.43f && anomalyClock<=0f) {
            FlightTelemetry.Snapshot(part, stock, cloth, "low-area-while-full" +
                (useContacts ? ContactCounts() : "; contacts=off"));
            anomalyClock=3.5f;
        }
        if (contactDiagnostics && useContacts) {
            contactLogClock -= dt;
            if (contactLogClock <= 0f) {
                FlightTelemetry.Snapshot(part, stock, cloth, "contact-profile" + ContactCounts());
                contactLogClock = 2f;
            }
        }
        // LateUpdate interpolates from this time.
        lastTick = Time.fixedTime;
        Conceal();
        // Sleep time only grows while off rails; once asleep the mesh freezes with live contacts.
        if (fabricOnGround && !part.packed && !vessel.packed) {
            groundSleep.Advance(dt);
            if (groundSleep.Sleeping)
                FreezeGround(anchor, ground, useContacts ? contacts : null);
        }
    }

    void FreezeGround(Vector3 anchor, GroundPlane support, Contacts visualContacts) {
        if (visualContacts!=null) {
            // Freeze may occur on a physics tick; charge its visual pass to the
            // current frame's budget.
            if (drogueRoute!=null && visualContacts.PanelCandidateCount>0)
                visualContacts.SetDrogueVisualBudget(
                    DrogueVisualBudget.Enter(Time.frameCount,0f));
            if (drogueRoute==null) visualContacts.BeginMainVisualFrame();
        }
        view.Freeze(cloth, anchor, support, visualContacts, hardwareGravity);
        // The anchor is captured relative to the body, and contacts are released since the frozen
        // mesh no longer uses them.
        frozenAnchor.Capture(vessel.mainBody, anchor);
        if (contacts != null) { contacts.Dispose(); contacts = null; }
        meshFrozen = true;
        chutePhase = "At rest";
        Conceal();
        // A frozen canopy leaves the landing component so it adds no capacity.
        if (landing) landing.Unregister(this);
        landing=null;
    }

    string ContactCounts() {
        return "; candidates=" + contacts.CandidateCount +
            "; panels=" + contacts.PanelCandidateCount +
            "; rays=" + contacts.RayQueries +
            "; penetration=" + contacts.PenetrationQueries +
            "; closest=" + contacts.ClosestQueries +
            "; corrections=" + contacts.AcceptedContacts;
    }

    public void FixedUpdate() {
        if (stopped || !HighLogic.LoadedSceneIsFlight) return;
        try { Process(); } catch (Exception e) { Fail(e); return; }
    }

    public void LateUpdate() {
        if (stopped || cloth == null || !part || !stock) return;
        try {
            // Cut fabric not yet on the ground is not drawn, so the canopy renderers are not
            // concealed either.
            if (stock.deploymentState == ModuleParachute.deploymentStates.CUT && !fabricOnGround) return;
            if (meshFrozen) {
                Vector3 frozenPosition; Quaternion orientation;
                if (frozenAnchor.TryGet(vessel.mainBody, out frozenPosition, out orientation))
                    view.PositionFrozen(frozenPosition, orientation);
                return;
            }
            Conceal();
            // Interpolation is the fraction of a physics step since the last tick; e.g. 0.01 s
            // into a 0.02 s step gives 0.5.
            float interpolation = Mathf.Clamp01((Time.time - lastTick) / Mathf.Max(0.0001f, Time.fixedDeltaTime));
            Vector3 anchor = part.transform.TransformPoint(attachLocal);
            if (drogueRoute!=null && collisions && contacts.PanelCandidateCount>0)
                contacts.SetDrogueVisualBudget(
                    DrogueVisualBudget.Enter(Time.frameCount,0f));
            if (drogueRoute==null && collisions) contacts.BeginMainVisualFrame();
            view.Draw(cloth, anchor, interpolation, ground, collisions ? contacts : null, hardwareGravity);
        } catch (Exception e) { Fail(e); return; }
    }

    public void OnDisable() {
        // Disabling snapshots the pose before End(true) restores stock drag cubes.
        SavePose();
        if (cloth != null) End(true);
        CloseHousing();
        RestoreAutoCut();
    }
    public void OnDestroy() {
        // On destroy, End skips the drag-cube reset but still restores renderers and housing.
        if (cloth != null) End(false);
        CloseHousing();
        RestoreAutoCut();
    }
    /// <summary>
    /// Fixed hit buffers avoid allocation; rays with more hits than capacity only report as many as
    /// fit.
    /// </summary>
    readonly RaycastHit[] groundHits = new RaycastHit[24];
    readonly RaycastHit[] wakeHits = new RaycastHit[12];
    /// <summary>
    /// Static budgets are shared by every instance, one for physics ticks and one for visual
    /// passes.
    /// </summary>
    static readonly DrogueWorkBudget DroguePhysicsBudget =
        new DrogueWorkBudget(16, 4096, 12000);
    static readonly DrogueWorkBudget DrogueVisualBudget =
        new DrogueWorkBudget(16, 4096, 11000);
}
