/*
 * Runs one scripted descent a single time in the Descent fixture and shares the values it recorded
 * with every JobTests case through xUnit's IClassFixture. Descent sends Console output into a
 * StringWriter and flies the craft tick by tick. It then unloads, saves and reloads the craft,
 * clearing the writer between phases so that FlightLog, ReloadLog and DamagedLog each hold only
 * their own phase's lines. Each test asserts on those captured fields or on the log text. The two
 * tests that build their own parts must restore Console output and destroy what they made.
 */
extern alias stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in keeps one scene for the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One short descent of the example's craft from 150 m, staged as the example stages it,
/// flown until the chutes rest, then unloaded, saved and reloaded twice (the second time with the
/// ground pose record damaged). The job tests read what it saw.</summary>
public sealed class Descent
{
    /// <summary>
    /// Console text from the flight, from the first reload and from the reload of the damaged
    /// record; tests search these with Contains or Matches.
    /// </summary>
    internal readonly string FlightLog, ReloadLog, DamagedLog;
    /// <summary>
    /// Some are read once at start or end. MaxMainArea, MaxChuteForce, FlareHigh and FlareLow start
    /// at zero and only grow through Math.Max. EastSpeed is overwritten on every flying tick.
    /// </summary>
    internal readonly float StartMainAutoCut, StartDrogueAutoCut, MaxMainArea, MaxChuteForce, FlareHigh, FlareLow, EastSpeed,
        EndDrogueAutoCut, TornDownMainAutoCut, CanopyLowest;
    internal readonly bool StartMainCase, EndDrogueStockHousing, TornDownMainStockHousing;
    internal readonly int MaxRealChuteCanopies, FrozenRealChuteCanopies;
    internal readonly string RestPhase, ReloadPhase, DamagedPhase;
    internal readonly ModuleParachute.deploymentStates EndMainState;
    /// <summary>
    /// Saved nodes keyed by part, as Program.Unload returns them. The same dictionary is later
    /// passed to Program.Damage, so tests reading it see whatever that call leaves.
    /// </summary>
    internal readonly Dictionary<string, ConfigNode> Saved;

    public Descent()
    {
        // Keep the original writer so the finally block can put it back even if a step throws;
        // otherwise later tests would write into this discarded log.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Program.Scene();
            Part[] chutes = Program.Craft(null);
            Part main = chutes[0], drogue = chutes[1], pod = Program.vessel.rootPart;
            Rigidbody rb = pod.Rigidbody;
            pod.transform.position = new Vector3(0, 150, 0);
            rb.velocity = new Vector3(0, -12, 0);
            var stockMain = main.FindModuleImplementing<ModuleParachute>();
            var stockDrogue = drogue.FindModuleImplementing<ModuleParachute>();
            var mainChute = main.FindModuleImplementing<physicschuteChute>();
            var adapter = Program.vessel.parts.Find(p => p.partInfo.name == "RC_radial").FindModuleImplementing<physicschuteRealChute>();
            StartMainAutoCut = stockMain.autoCutSpeed;
            StartDrogueAutoCut = stockDrogue.autoCutSpeed;
            StartMainCase = !Program.StockHousing(main);
            Vessel vessel = Program.vessel;
            // The normalised cross product of the body's up and the vessel's up axis is used as
            // east, and EastSpeed projects velocity onto it.
            Vector3 east = Vector3.Cross(vessel.mainBody.transform.up, vessel.upAxis).normalized;
            // Each tick stages by tick index, runs one fixed step and one frame, then samples. The
            // loop ends when Program.Resting reports rest or when fixed time reaches 150 s.
            for (int tick = 0; Time.fixedTime < 150; tick++)
            {
                Program.Stage(tick, stockMain, stockDrogue);
                PlayerLoop.FixedStep();
                PlayerLoop.Frame();
                MaxMainArea = Math.Max(MaxMainArea, mainChute.areaPct);
                MaxChuteForce = Math.Max(MaxChuteForce, ForceMark.Force.magnitude);
                MaxRealChuteCanopies = Math.Max(MaxRealChuteCanopies, adapter.activeCanopies);
                // FlareHigh samples only above 100 m and FlareLow only between 0 and 20 m, so the
                // flare test gets two separate maxima to compare.
                if (vessel.heightFromTerrain > 100) FlareHigh = Math.Max(FlareHigh, Flight.Flare.magnitude);
                if (vessel.heightFromTerrain > 0 && vessel.heightFromTerrain < 20) FlareLow = Math.Max(FlareLow, Flight.Flare.magnitude);
                if (vessel.situation == Vessel.Situations.FLYING) EastSpeed = Vector3.Dot(rb.velocity, east);
                if (Program.Resting(main, drogue)) break;
            }
            RestPhase = mainChute.chutePhase;
            EndMainState = stockMain.deploymentState;
            EndDrogueAutoCut = stockDrogue.autoCutSpeed;
            EndDrogueStockHousing = Program.StockHousing(drogue);
            // Lowest world-space y over every vertex of every mesh named as a canopy. Min throws
            // on an empty sequence, which fails the fixture if no canopy exists.
            CanopyLowest = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Where(f => f.name == "physicschute canopy")
                .Min(f => f.sharedMesh.vertices.Min(v => f.transform.TransformPoint(v).y));
            // Taken before unloading; the writer is cleared before the reload, so lines from
            // unloading and teardown land in no log field.
            FlightLog = log.ToString();

            Saved = Program.Unload();
            // The resting pose is stored before the vessel is destroyed, so both reloads place the
            // craft where it stopped.
            Vector3 lay = pod.transform.position;
            Quaternion turn = pod.transform.rotation;
            // The renderer reference is kept before Destroy so that its enabled flag can still be
            // read after teardown.
            MeshRenderer mainBase = main.FindModelTransform("base").GetComponent<MeshRenderer>();
            UnityEngine.Object.Destroy(vessel.gameObject);
            // Read after Destroy; the tests expect teardown to have set the main's stock cut speed
            // to 0.5 and re-enabled its base renderer.
            TornDownMainAutoCut = stockMain.autoCutSpeed;
            TornDownMainStockHousing = mainBase.enabled;
            log.GetStringBuilder().Clear();
            ReloadPhase = Program.Reload(Saved, lay, turn)[0].FindModuleImplementing<physicschuteChute>().chutePhase;
            FrozenRealChuteCanopies = Program.vessel.parts.Find(p => p.partInfo.name == "RC_radial").FindModuleImplementing<physicschuteRealChute>().activeCanopies;
            ReloadLog = log.ToString();
            UnityEngine.Object.Destroy(Program.vessel.gameObject);
            log.GetStringBuilder().Clear();
            // Damage runs between the two reloads so the second reload meets a bad ground record;
            // the tests expect scalar recovery and a phase other than At rest.
            Program.Damage(Saved);
            DamagedPhase = Program.Reload(Saved, lay, turn)[0].FindModuleImplementing<physicschuteChute>().chutePhase;
            DamagedLog = log.ToString();
            UnityEngine.Object.Destroy(Program.vessel.gameObject);
        }
        finally { Console.SetOut(console); }
    }
}

public sealed class JobTests : IClassFixture<Descent>
{
    readonly Descent run;
    public JobTests(Descent run) { this.run = run; }

    [Fact]
    public void MainChuteTakesOverStockThenOpensAndPulls()
    {
        // Zero stock cut speed and hidden stock housing at start show the cloth module has taken
        // over; an area above 80 and a force above 0.5 show it opened and pulled.
        Assert.Equal(0f, run.StartMainAutoCut);
        Assert.True(run.StartMainCase);
        Assert.True(run.MaxMainArea > 80, "main area " + run.MaxMainArea);
        Assert.True(run.MaxChuteForce > 0.5f, "chute force " + run.MaxChuteForce);
    }

    [Fact]
    public void DrogueRunsOnTheDrogueSolverAndStockDroguesOnlyLeavesItToStock()
    {
        Assert.Contains("started version=0.3.9 parachuteDrogue; radius 1.8 m; reef 0.4082483; solver=drogue-038", run.FlightLog);
        Assert.Equal(0f, run.StartDrogueAutoCut);
        // A separate part with stockDroguesOnly set. Starting the chute module, which is
        // Modules[1] because stock was added first, leaves stock cut speed at 0.5 instead of
        // zeroing it.
        var part = new GameObject("parachuteDrogue").AddComponent<Part>();
        part.partInfo = new AvailablePart { name = "parachuteDrogue" };
        var stock = part.AddModule<ModuleParachute>();
        part.AddModule<physicschuteChute>().stockDroguesOnly = true;
        part.Modules[1].OnStart(PartModule.StartState.Flying);
        Assert.Equal(0.5f, stock.autoCutSpeed);
        UnityEngine.Object.Destroy(part.gameObject);
    }

    [Fact]
    public void ContactsAreLoggedAndKeepTheFabricOnTopOfTheGround()
    {
        Assert.Contains("flight contact-profile; candidates=", run.FlightLog);
        Assert.Contains("flight ground contact; hullCandidates=", run.FlightLog);
        // The lowest canopy vertex may sit at most 0.1 below height zero.
        Assert.True(run.CanopyLowest > -0.1f, "lowest canopy point " + run.CanopyLowest);
    }

    [Fact]
    public void WindCarriesTheVesselEast()
    {
        Assert.True(run.EastSpeed > 0.5f, "east speed " + run.EastSpeed);
    }

    [Fact]
    public void LandingFlareBrakesOnlyNearTheGround()
    {
        Assert.True(run.FlareLow > 1, "flare " + run.FlareLow);
        // Flare above 100 m must stay under a tenth of the near-ground maximum; for example, a
        // FlareLow of 3 allows a FlareHigh only below 0.3.
        Assert.True(run.FlareHigh < run.FlareLow / 10, "flare above 100 m " + run.FlareHigh);
    }

    [Fact]
    public void TouchdownCutsTheMainAndItFreezesOnTheGround()
    {
        Assert.Contains("flight automatic-verified-ground-cut version=0.3.9 part=parachuteSingle", run.FlightLog);
        Assert.Equal(ModuleParachute.deploymentStates.CUT, run.EndMainState);
        Assert.Equal("At rest", run.RestPhase);
        // Only the prefix of the saved ground anchor is checked.
        Assert.StartsWith("Planet|", run.Saved["parachuteSingle1"].GetValue("awGroundAnchor039"));
    }

    [Fact]
    public void ReloadShowsTheFrozenCanopyAndADamagedRecordFallsBackToScalars()
    {
        Assert.Equal("True", run.Saved["parachuteSingle1"].GetValue("fabricOnGround"));
        Assert.Contains("[physicschute] ground snapshot restored", run.ReloadLog);
        Assert.Equal("At rest", run.ReloadPhase);
        Assert.Contains("[physicschute] ground snapshot ignored; scalar recovery", run.DamagedLog);
        Assert.NotEqual("At rest", run.DamagedPhase);
    }

    [Fact]
    public void RealChuteCanopiesAreBuiltSavedAndRestored()
    {
        Assert.Contains("RealChute visual-only adapter on RC_radial; 4 supported canopy slots", run.FlightLog);
        Assert.Contains("RealChute kept native on RC_stack: more native records than the cloth adapter supports", run.FlightLog);
        // The most canopies seen active in flight is 4, while the reloaded adapter reports 3.
        Assert.Equal(4, run.MaxRealChuteCanopies);
        Assert.NotNull(run.Saved["RC_radial1"].GetValue("awRC039.0.2.mesh"));
        Assert.Equal(3, run.FrozenRealChuteCanopies);
    }

    [Fact]
    public void FaultsAndTeardownGiveThePartBackToStock()
    {
        Assert.Contains("[physicschute] fallback to stock on parachuteDrogue", run.FlightLog);
        Assert.Equal(0.5f, run.EndDrogueAutoCut);
        Assert.True(run.EndDrogueStockHousing);
        Assert.Equal(0.5f, run.TornDownMainAutoCut);
        Assert.True(run.TornDownMainStockHousing);
    }

    [Fact]
    public void RealChuteKeepsNativeAPartWithMoreCanopiesThanTheAdapterBudget()
    {
        // Builds its own vessel and log because the shared descent has destroyed its vessel;
        // finally restores Console and destroys this vessel.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Program.Craft(null);
            // Two records of six canopies each; after OnStart and one FixedUpdate the adapter is
            // expected to stay native, since the simultaneous count exceeds its budget.
            Part cluster = Program.RealChutePart("RC_cluster", Program.vessel.rootPart, new Vector3(0, 0.45f, 0.85f), 6,
                new stubs::RealChute.Parachute { deployedDiameter = 20, preDeployedDiameter = 3, canopyCount = 6, parachuteName = "a", capName = "cap" },
                new stubs::RealChute.Parachute { deployedDiameter = 20, preDeployedDiameter = 3, canopyCount = 6, parachuteName = "b" });
            var adapter = cluster.FindModuleImplementing<physicschuteRealChute>();
            adapter.OnStart(PartModule.StartState.Flying);
            adapter.FixedUpdate();
            Assert.Contains("RealChute kept native on RC_cluster: simultaneous canopy count exceeds adapter safety budget", log.ToString());
        }
        finally
        {
            Console.SetOut(console);
            UnityEngine.Object.Destroy(Program.vessel.gameObject);
        }
    }

    [Fact]
    public void StartFlightAndSnapshotLinesAreWritten()
    {
        Assert.Contains("[physicschute] started version=0.3.9 parachuteSingle; radius 6 m", run.FlightLog);
        Assert.Contains("[physicschute] flight begin version=0.3.9 part=parachuteSingle id=2", run.FlightLog);
        // A regex is used so that any non-space earlier state before =>DEPLOYED/Full is accepted;
        // the dots are escaped to match literally.
        Assert.Matches(@"\[physicschute\] flight transition \S+=>DEPLOYED/Full version=0\.3\.9 part=parachuteSingle", run.FlightLog);
        Assert.Contains("[physicschute] flight restore-ground-fabric version=0.3.9 part=parachuteSingle", run.ReloadLog);
    }
}
