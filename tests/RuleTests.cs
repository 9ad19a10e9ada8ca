/*
 * Unit tests for the flight rules that need no scene: touchdown confirmation, drogue routing, the
 * drogue drag envelope and its work budget, saved ground records, landing altitude and flare,
 * contact volumes, and RealChute binding and samples. Each test builds a fresh object, drives it
 * with explicit time steps and inputs, and checks the results or the exception message. The
 * RealChute namespace at the end declares a module whose currentArea is a float, which gives the
 * binding test a mistyped field to refuse.
 */
using System;
using System.Collections.Generic;
using physicschute;
using UnityEngine;
using Xunit;

public class TouchdownGateTests
{
    [Fact]
    public void ConfirmsOnlyAfterSupportHeldForCappedTime()
    {
        var gate = new TouchdownGate();
        // A single 1 s step does not confirm, and 14 more steps of 0.02 s (1.28 s in all) still do
        // not, so the first step's time cannot count in full. Confirmation arrives within four
        // further steps.
        Assert.False(gate.Tick(1f, true, true, 1f));
        for (int i = 0; i < 14; i++) gate.Tick(0.02f, true, true, 1f);
        Assert.False(gate.Confirmed);
        for (int i = 0; i < 4; i++) gate.Tick(0.02f, true, true, 1f);
        Assert.True(gate.Confirmed);
        // Of these argument pairs, 0.7/0.9 and 0.3/0.6 refuse and 0.3/0.9 allows, so a cut needs
        // the first value low and the second high.
        Assert.False(gate.AllowsCut(0.7f, 0.9f));
        Assert.False(gate.AllowsCut(0.3f, 0.6f));
        Assert.True(gate.AllowsCut(0.3f, 0.9f));
    }

    [Fact]
    public void LosesConfirmationOnLapseSpeedOrClearedSurface()
    {
        var gate = new TouchdownGate();
        // Restore(true) starts confirmed. With the third flag false and 0.05 s ticks, confirmation
        // survives three ticks (0.15 s) and is lost on the fourth (0.20 s).
        gate.Restore(true);
        for (int i = 0; i < 3; i++) gate.Tick(0.05f, true, false, 1f);
        Assert.True(gate.Confirmed);
        gate.Tick(0.05f, true, false, 1f);
        Assert.False(gate.Confirmed);
        gate.Restore(true);
        // A fourth argument of 4 keeps confirmation and 4.3 drops it, so the speed limit lies
        // between those values.
        Assert.True(gate.Tick(0.02f, true, true, 4f));
        Assert.False(gate.Tick(0.02f, true, true, 4.3f));
        gate.Restore(true);
        Assert.False(gate.Tick(0.02f, false, true, 1f));
    }
}

public class DrogueRouteTests
{
    [Fact]
    public void ReefedDrogueTimesOutInActiveAndFullCommits()
    {
        var route = new DrogueRoute();
        Assert.Equal(ClothMode.Remove, route.Tick(FlightStage.Active, false, false, 0.05f));
        Assert.Equal(ClothMode.Reefed, route.Tick(FlightStage.Semi, false, false, 0.05f));
        // After a Semi tick, Active stays Reefed for six 0.05 s ticks (0.30 s) and falls back to
        // Remove on the seventh (0.35 s).
        for (int i = 0; i < 6; i++) Assert.Equal(ClothMode.Reefed, route.Tick(FlightStage.Active, false, false, 0.05f));
        Assert.Equal(ClothMode.Remove, route.Tick(FlightStage.Active, false, false, 0.05f));
        Assert.Equal(ClothMode.Full, route.Tick(FlightStage.Full, false, false, 0.05f));
        Assert.True(route.Committed);
        // Once Full commits, an Active tick still returns Full.
        Assert.Equal(ClothMode.Full, route.Tick(FlightStage.Active, false, false, 0.05f));
    }

    [Fact]
    public void GroundBeatsSuspendedAndStowedOrCutClears()
    {
        var route = new DrogueRoute();
        Assert.Equal(ClothMode.Remove, route.Tick(FlightStage.Active, true, false, 0.02f));
        route.Tick(FlightStage.Full, false, false, 0.02f);
        // With the third flag true, the result is Ground even where the same inputs without it
        // give Hold. A Cut tick with that flag also gives Ground and clears Committed.
        Assert.Equal(ClothMode.Ground, route.Tick(FlightStage.Active, true, true, 0.02f));
        Assert.Equal(ClothMode.Hold, route.Tick(FlightStage.Active, true, false, 0.02f));
        Assert.Equal(ClothMode.Ground, route.Tick(FlightStage.Cut, false, true, 0.02f));
        Assert.False(route.Committed);
        route.Restore(true);
        // After Restore(true), Stowed gives Remove even with the ground flag and clears Committed.
        Assert.Equal(ClothMode.Remove, route.Tick(FlightStage.Stowed, false, true, 0.02f));
        Assert.False(route.Committed);
        Assert.Equal(ClothMode.Remove, route.Tick(FlightStage.Cut, false, false, 0.02f));
    }

    [Fact]
    public void OnlyTheTwoDroguePartNamesCount()
    {
        // Matching is exact and case-sensitive.
        Assert.True(DrogueRoute.IsDrogue("radialDrogue"));
        Assert.True(DrogueRoute.IsDrogue("parachuteDrogue"));
        Assert.False(DrogueRoute.IsDrogue("ParachuteDrogue"));
        Assert.False(DrogueRoute.IsDrogue("parachuteSingle"));
    }
}

public class DrogueDragEnvelopeTests
{
    [Fact]
    public void AreaIsRateLimitedAndSplitIntoWeights()
    {
        var envelope = new DrogueDragEnvelope();
        envelope.Reset(0);
        // The first call, with the third flag false, puts all of the weight on semi.
        envelope.Weights(1, 0.3f, false, false, 0.05f, out float stowed, out float semi, out float deployed);
        Assert.Equal(0f, stowed);
        Assert.Equal(0f, deployed);
        Assert.Equal(1f, semi, 4);
        envelope.Weights(1, 0.3f, true, false, 0.05f, out stowed, out semi, out deployed);
        // The deployed weight is the limited area above 0.09 divided by 0.91. The area reaches
        // 0.38 here and falls to 0.18 when 0 is then requested, 0.2 lower in one 0.05 s tick.
        Assert.Equal((0.38f - 0.09f) / 0.91f, deployed, 4);
        Assert.Equal(1f, stowed + semi + deployed, 4);
        envelope.Weights(0, 0.3f, true, false, 0.05f, out stowed, out semi, out deployed);
        Assert.Equal((0.18f - 0.09f) / 0.91f, deployed, 4);
        // With the fourth flag true, all of the weight goes to stowed whatever is requested.
        envelope.Weights(1, 0.3f, true, true, 0.05f, out stowed, out semi, out deployed);
        Assert.Equal(1f, stowed);
        envelope.Weights(0.05f, 0.3f, true, false, 0.05f, out stowed, out semi, out deployed);
        // Below the 0.09 floor, a request of 0.05 gives a stowed weight of 1 − 0.05/0.09, about
        // 0.444.
        Assert.Equal(1f - 0.05f / 0.09f, stowed, 4);
    }

    [Fact]
    public void InvalidInputThrowsInsteadOfClamping()
    {
        var envelope = new DrogueDragEnvelope();
        // Each of these throws rather than clamping: a NaN reset, a request of 1.1, a second
        // argument of 0.7, and a 0.1 s tick.
        Assert.Throws<InvalidOperationException>(() => envelope.Reset(float.NaN));
        Assert.Throws<InvalidOperationException>(() => envelope.Weights(1.1f, 0.3f, true, false, 0.02f, out _, out _, out _));
        Assert.Throws<InvalidOperationException>(() => envelope.Weights(0.5f, 0.7f, true, false, 0.02f, out _, out _, out _));
        Assert.Throws<InvalidOperationException>(() => envelope.Weights(0.5f, 0.3f, true, false, 0.1f, out _, out _, out _));
    }
}

public class DrogueWorkBudgetTests
{
    [Fact]
    public void SlicesAreHeldToTheirOwnAndTheSceneLimitsWithinOneTick()
    {
        // Limits of two slices per tick, 100 queries per slice and 150 per scene. 60 + 50 breaks
        // the slice limit, and the refused 50 is not counted, so 60 + 80 + 20 = 160 breaks the
        // scene limit. A third Enter breaks the two-slice limit.
        var budget = new DrogueWorkBudget(2, 100, 150);
        DrogueWorkSlice first = budget.Enter(1, 0.02f), second = budget.Enter(1, 0.02f);
        first.Charge(60);
        Assert.Equal("drogue-fallback/individual collision query budget",
            Assert.Throws<InvalidOperationException>(() => first.Charge(50)).Message);
        second.Charge(80);
        Assert.Equal("drogue-fallback/scene collision query budget",
            Assert.Throws<InvalidOperationException>(() => second.Charge(20)).Message);
        Assert.Equal("drogue-fallback/scene active drogue budget",
            Assert.Throws<InvalidOperationException>(() => budget.Enter(1, 0.02f)).Message);
    }

    [Fact]
    public void ANewTickRefusesOldSlicesAndBadTime()
    {
        var budget = new DrogueWorkBudget(1, 100, 150);
        DrogueWorkSlice old = budget.Enter(1, 0.02f);
        // The later time opens a new tick, and after it is charged, the slice from the earlier
        // tick is refused with the scene budget message.
        budget.Enter(1, 0.04f).Charge(100);
        Assert.Equal("drogue-fallback/scene collision query budget",
            Assert.Throws<InvalidOperationException>(() => old.Charge(10)).Message);
        Assert.Throws<InvalidOperationException>(() => budget.Enter(2, float.NaN));
    }
}

public class SavedGroundRecordTests
{
    static readonly V X = new V(1, 0, 0), Y = new V(0, 1, 0), Z = new V(0, 0, 1);

    static Cloth Landed(float radius = 5, uint seed = 7, float lines = 1)
    {
        // Builds a cloth with the given radius, seed and lines value and restores a landed pose,
        // which gives Write something to encode.
        var cloth = new Cloth(radius, 0.3f, seed, Y, lines, 1);
        cloth.RestorePose(1, true);
        return cloth;
    }

    [Fact]
    public void RecordRestoresThePoseOntoAMatchingCanopy()
    {
        string record = SavedGround.Write(Landed(), 9, X, Y, Z);
        Assert.NotNull(record);
        // The target has a different seed and a moved point 0, yet after Read all 648 points match
        // the seed-7 pose within a squared distance of 1e-5.
        Cloth onto = Landed(seed: 8);
        onto.P[0] = new V(3, 3, 3);
        Assert.True(SavedGround.Read(onto, record, 9, X, Y, Z));
        V[] want = Landed().P;
        for (int i = 0; i < 648; i++) Assert.True((onto.P[i] - want[i]).Sq < 1e-5f, "point " + i);
    }

    [Fact]
    public void DamagedOrMismatchedRecordsChangeNothing()
    {
        string record = SavedGround.Write(Landed(), 9, X, Y, Z);
        Cloth onto = Landed();
        V before = onto.P[100];
        // Changes the character at index 2000 to a different letter. Every bad read below must
        // return false and leave point 100 as it was, including those with the wrong id, a cut-off
        // start, radius 6 or a flipped axis.
        string damaged = record.Substring(0, 2000) + (record[2000] == 'A' ? 'B' : 'A') + record.Substring(2001);
        Assert.False(SavedGround.Read(onto, damaged, 9, X, Y, Z));
        Assert.False(SavedGround.Read(onto, record, 10, X, Y, Z));
        Assert.False(SavedGround.Read(onto, record.Substring(4), 9, X, Y, Z));
        Assert.False(SavedGround.Read(Landed(6), record, 9, X, Y, Z));
        Assert.False(SavedGround.Read(onto, record, 9, X, Y, Z * -1));
        Assert.Equal(before, onto.P[100]);
        // Write returns null instead of a record for a lines value of 0.5 or a flipped axis.
        Assert.Null(SavedGround.Write(Landed(lines: 0.5f), 9, X, Y, Z));
        Assert.Null(SavedGround.Write(Landed(), 9, X, Y, Z * -1));
    }
}

public class LandingTests
{
    [Fact]
    public void AltitudePrefersPlausibleRadarThenTheTerrainGap()
    {
        // Radar 50 is accepted, while 60 and 0 are refused in favour of the gap 120 − 100 = 20.
        // The optional true flag lets radar 0 through, the fourth flag true with no radar returns
        // 10, and a NaN first value gives −1.
        Assert.Equal(50f, LandingAltitude.Resolve(120, 100, 50, false));
        Assert.Equal(20f, LandingAltitude.Resolve(120, 100, 60, false));
        Assert.Equal(20f, LandingAltitude.Resolve(120, 100, 0, false));
        Assert.Equal(0f, LandingAltitude.Resolve(120, 100, 0, false, true));
        Assert.Equal(10f, LandingAltitude.Resolve(10, -50, double.NaN, true));
        Assert.Equal(-1f, LandingAltitude.Resolve(double.NaN, 100, double.NaN, false));
    }

    [Fact]
    public void FlareCapacityAndCommandFollowHeightAndSink()
    {
        Assert.Equal(6.26f, DescentFlare.Capacity(2, 0.5f, 1.2f), 2);
        // Capacity does not change when both later arguments rise by 4, and a NaN second argument
        // gives zero.
        Assert.Equal(DescentFlare.Capacity(2, 1, 3), DescentFlare.Capacity(2, 5, 7));
        Assert.Equal(0f, DescentFlare.Capacity(2, float.NaN, 1.2f));
        var flare = new DescentFlare();
        // A second argument of 200 gives no command. At 5 the first command is at most 13 × 0.02 =
        // 0.26, and after 100 more ticks it exceeds the 9.81 argument.
        Assert.Equal(0f, flare.Tick(0.02f, 200, 6, 9.81f, 30, true, 2));
        float command = flare.Tick(0.02f, 5, 6, 9.81f, 30, true, 2);
        Assert.True(command > 0 && command <= 13 * 0.02f + 1e-5f, "first command " + command);
        for (int i = 0; i < 100; i++) command = flare.Tick(0.02f, 5, 6, 9.81f, 30, true, 2);
        Assert.True(command > 9.81f, "held command " + command);
        // A third argument of 0.3 drops the command to zero, and the next tick starts again under
        // the 0.26 step limit.
        Assert.Equal(0f, flare.Tick(0.02f, 5, 0.3f, 9.81f, 30, true, 2));
        Assert.True(flare.Tick(0.02f, 5, 6, 9.81f, 30, true, 2) <= 13 * 0.02f + 1e-5f);
    }
}

public class ContactVolumeTests
{
    static readonly ContactVolume Box = new ContactVolume(new V(0, 0, 0), new V(1, 1, 1));

    [Fact]
    public void BoxOverlapRejectsOnlyPairsBeyondOneFace()
    {
        // Both ends beyond the x = 0 face are rejected, while a pair spanning the box or with ends
        // beyond different faces is kept. Touching at a corner counts as intersecting.
        Assert.False(Box.BoxOverlap(new V(-1, 0.5f, 0.5f), new V(-2, 0.5f, 0.5f)));
        Assert.True(Box.BoxOverlap(new V(-1, 0.5f, 0.5f), new V(2, 0.5f, 0.5f)));
        Assert.True(Box.BoxOverlap(new V(-1, 0.5f, 0.5f), new V(0.5f, 2, 0.5f)));
        Assert.True(Box.Intersects(new V(1, 1, 1), new V(2, 2, 2)));
        Assert.False(Box.Intersects(new V(1.01f, 0, 0), new V(2, 2, 2)));
    }

    [Fact]
    public void SegmentHitsOnlyBetweenItsEndpoints()
    {
        // A hit needs the segment itself to reach the box: one that stops at x = −0.1 misses, and
        // one lying wholly inside hits.
        Assert.True(Box.Segment(new V(-1, 0.5f, 0.5f), new V(3, 0.5f, 0.5f)));
        Assert.False(Box.Segment(new V(-1, 0.5f, 0.5f), new V(0.5f, 2, 0.5f)));
        Assert.False(Box.Segment(new V(-2, 0.5f, 0.5f), new V(-0.1f, 0.5f, 0.5f)));
        Assert.True(Box.Segment(new V(0.2f, 0.2f, 0.2f), new V(0.3f, 0.3f, 0.3f)));
        // For a plane through the origin with an up normal and a depth of 0.02, a point 0.01 above
        // counts and a point 0.03 above does not.
        Assert.True(ContactVolume.PositiveBarrierDepth(new V(0, 0.01f, 0), new V(), new V(0, 1, 0), 0.02f));
        Assert.False(ContactVolume.PositiveBarrierDepth(new V(0, 0.03f, 0), new V(), new V(0, 1, 0), 0.02f));
    }
}

public class RealChuteBindingTests
{
    [Fact]
    public void BindingRefusesOtherModulesAndMistypedFields()
    {
        var part = new GameObject("binding").AddComponent<Part>();
        // The binding refuses a stock parachute module, and also the RealChute module declared
        // below because its currentArea is a float.
        Assert.Equal("native RealChute module not found",
            Assert.Throws<InvalidOperationException>(() => new RealChuteReader.Binding(part.AddModule<ModuleParachute>())).Message);
        Assert.Equal("RealChute API field currentArea is not supported",
            Assert.Throws<InvalidOperationException>(() => new RealChuteReader.Binding(part.AddModule<RealChute.RealChuteModule>())).Message);
        UnityEngine.Object.Destroy(part.gameObject);
    }

    [Fact]
    public void SamplesRefuseBadCountsSizesAndAreas()
    {
        // Each argument set throws: a fifth argument of 7, a third and fourth of 0.4 and 0.2, or a
        // NaN second.
        Assert.Throws<InvalidOperationException>(() => new RealChuteReader.Sample(RealChuteReader.Phase.Full, 1, 10, 2, 7, "Nylon", "c", 0));
        Assert.Throws<InvalidOperationException>(() => new RealChuteReader.Sample(RealChuteReader.Phase.Full, 1, 0.4f, 0.2f, 1, "Nylon", "c", 0));
        Assert.Throws<InvalidOperationException>(() => new RealChuteReader.Sample(RealChuteReader.Phase.Full, double.NaN, 10, 2, 1, "Nylon", "c", 0));
        var triple = new RealChuteReader.Sample(RealChuteReader.Phase.Stowed, 0, 12, 2, 1, "kevlar", "RC_triple_canopy", 0);
        Assert.Equal(3, triple.Count);
        Assert.True(triple.Drogue);
        // An area of π·36/4 gives Fill 0.5 on the triple sample, and a negative area throws.
        Assert.Equal(0.5f, new RealChuteReader.Sample(triple, RealChuteReader.Phase.Full, Math.PI * 36 / 4, 1).Fill, 4);
        Assert.Throws<InvalidOperationException>(() => new RealChuteReader.Sample(triple, RealChuteReader.Phase.Full, -1, 1));
    }
}

namespace RealChute
{
    // The binding meeting another RealChute release, whose currentArea is a float.
    public enum deploymentStates { NONE, STOWED, PREDEPLOYED, LOWDEPLOYED, DEPLOYED, CUT }
    public class Parachute { public deploymentStates DeploymentState { get; set; } public float currentArea; }
    public class RealChuteModule : PartModule { public List<Parachute> parachutes = new List<Parachute>(); }
}
