// The start: does the game's part for the plug-in and no more. It lays out a flight scene with the
// stand-ins from stubs/ (a planet with ground, a capsule carrying a drogue and a main chute), adds
// physicschuteChute to each parachute part as GameData/physicschute/physicschute.cfg does, calls
// OnLoad and OnStart, and runs the engine loop. The game's own flight work is done by Flight
// below: air density, gravity, drag from the drag cubes, height and situation; staging arms the
// drogue, then the main.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

static class Program
{
    internal static Vessel vessel;

    static int Main()
    {
        Scene();
        Part[] chutes = Craft(null);
        Part main = chutes[0], drogue = chutes[1], pod = vessel.rootPart;
        Rigidbody rb = pod.Rigidbody;
        pod.transform.position = new Vector3(0, 1800, 0);
        rb.velocity = new Vector3(6, -110, 0);
        var stockMain = main.FindModuleImplementing<ModuleParachute>();
        var stockDrogue = drogue.FindModuleImplementing<ModuleParachute>();
        Console.WriteLine("stock auto-cut speed after OnStart: main " + stockMain.autoCutSpeed + ", drogue " + stockDrogue.autoCutSpeed +
            "; " + Housing(main) + "; " + Housing(drogue));
        float restSince = -1;
        for (int tick = 0; Time.fixedTime < 300; tick++)
        {
            Stage(tick, stockMain, stockDrogue);
            PlayerLoop.FixedStep();
            PlayerLoop.Frame();
            bool rest = Resting(main, drogue);
            if (rest && restSince < 0) restSince = Time.fixedTime;
            bool done = rest && Time.fixedTime - restSince > 2;
            if (tick % 100 == 0 || (vessel.heightFromTerrain < 30 && vessel.heightFromTerrain > 0 && tick % 25 == 0) || done) Report(main, drogue);
            if (done) break;
        }
        if (restSince < 0) { Console.WriteLine("the chutes did not come to rest"); return 1; }
        Console.WriteLine("stock auto-cut speed now: main " + stockMain.autoCutSpeed + ", drogue " + stockDrogue.autoCutSpeed +
            "; " + Housing(main) + "; " + Housing(drogue));

        Dictionary<string, ConfigNode> saved = Unload();
        foreach (var entry in saved)
            if (entry.Value.ToString() != "" && !entry.Key.StartsWith("RC_stack"))
                Console.WriteLine("saved " + entry.Key + ":\n" + string.Join("\n", entry.Value.ToString().TrimEnd('\n').Split('\n')
                    .Select(line => "    " + (line.Length > 110 ? line.Substring(0, 110) + "... (" + line.Length + " chars)" : line))));

        // Reloading: the old vessel goes (OnDisable, OnDestroy), a new one is made where it lay and
        // its modules load the saved nodes. Then once more with the pose record damaged.
        Vector3 lay = pod.transform.position;
        Quaternion turn = pod.transform.rotation;
        for (int round = 0; round < 2; round++)
        {
            MeshRenderer mainBase = main.FindModelTransform("base").GetComponent<MeshRenderer>();
            UnityEngine.Object.Destroy(vessel.gameObject);
            if (round == 0) Console.WriteLine("after OnDisable/OnDestroy: stock auto-cut speed main " + stockMain.autoCutSpeed +
                ", drogue " + stockDrogue.autoCutSpeed + "; parachuteSingle housing " + (mainBase.enabled ? "stock" : "physicschute case"));
            if (round == 1)
            {
                Damage(saved);
                Console.WriteLine("reload with the saved ground pose record damaged at character 2000");
            }
            else Console.WriteLine("reload");
            chutes = Reload(saved, lay, turn);
            main = chutes[0];
            Report(chutes);
        }
        return 0;
    }

    /// <summary>The flight scene: a planet and its ground.</summary>
    internal static void Scene()
    {
        HighLogic.LoadedSceneIsFlight = true;
        var body = new GameObject("planet").AddComponent<CelestialBody>();
        body.bodyName = "Planet";
        body.position = new Vector3d(0, -600000, 0);
        // The polar axis lies along z, so the landing site under the origin is on the equator.
        body.transform.rotation = Quaternion.AngleAxis(90, Vector3.right);
        FlightGlobals.Bodies.Add(body);
        var terrain = new GameObject("terrain").AddComponent<TerrainCollider>();
        terrain.size = new Vector3(4000, 10, 4000);
        terrain.transform.position = new Vector3(0, -5, 0);
    }

    /// <summary>Staging: the drogue and RC_radial at tick 50, the main once the drogue is out and
    /// the vessel is above ground and below 900 m.</summary>
    internal static void Stage(int tick, ModuleParachute stockMain, ModuleParachute stockDrogue)
    {
        if (tick == 50)
        {
            Console.WriteLine("staging: drogue and RC_radial armed");
            stockDrogue.Deploy();
            vessel.parts.Find(p => p.partInfo.name == "RC_radial").FindModuleImplementing<RealChute.RealChuteModule>().Deploy();
        }
        if (stockMain.deploymentState == ModuleParachute.deploymentStates.STOWED && stockDrogue.deploymentState !=
            ModuleParachute.deploymentStates.STOWED && vessel.heightFromTerrain > 0 && vessel.heightFromTerrain < 900)
        { Console.WriteLine("staging: main armed"); stockMain.Deploy(); }
    }

    /// <summary>Whether both chutes are at rest after the first ten seconds; a chute that fell back
    /// to stock lies stowed and is done too.</summary>
    internal static bool Resting(Part main, Part drogue)
    {
        return Time.fixedTime > 10 && new[] { main, drogue }.Select(p => p.FindModuleImplementing<physicschuteChute>().chutePhase)
            .All(phase => phase == "At rest" || phase == "Stowed");
    }

    /// <summary>The vessel unloads and is saved: OnDisable on the plug-in's modules (the RealChute
    /// one keeps a checkpoint of its poses), then OnSave on every module into the part's nodes.</summary>
    internal static Dictionary<string, ConfigNode> Unload()
    {
        foreach (Part p in vessel.parts)
        {
            var chute = p.FindModuleImplementing<physicschuteChute>();
            var adapter = p.FindModuleImplementing<physicschuteRealChute>();
            if (chute) chute.OnDisable();
            if (adapter) adapter.OnDisable();
        }
        var saved = new Dictionary<string, ConfigNode>();
        foreach (Part p in vessel.parts)
            for (int i = 0; i < p.Modules.Count; i++) p.Modules[i].OnSave(saved[p.partInfo.name + i] = new ConfigNode());
        return saved;
    }

    /// <summary>Alters one character of the saved ground pose record.</summary>
    internal static void Damage(Dictionary<string, ConfigNode> saved)
    {
        ConfigNode node = saved.Values.First(n => n.GetValue("awSettledPose038") != null);
        string record = node.GetValue("awSettledPose038");
        node.SetValue("awSettledPose038", record.Substring(0, 2000) + (record[2000] == 'A' ? 'B' : 'A') + record.Substring(2001), false);
    }

    /// <summary>A new vessel made from the saved nodes where the old one lay, landed, run for ten
    /// ticks.</summary>
    internal static Part[] Reload(Dictionary<string, ConfigNode> saved, Vector3 lay, Quaternion turn)
    {
        Part[] chutes = Craft(saved);
        vessel.rootPart.transform.position = lay;
        vessel.rootPart.transform.rotation = turn;
        vessel.situation = Vessel.Situations.LANDED;
        vessel.heightFromTerrain = 0;
        for (int tick = 0; tick < 10; tick++) { PlayerLoop.FixedStep(); PlayerLoop.Frame(); }
        return chutes;
    }

    /// <summary>The capsule with its drogue and main chute, as the game loads a vessel: parts,
    /// modules, OnLoad from the saved nodes (empty on a new launch) and OnStart.</summary>
    internal static Part[] Craft(Dictionary<string, ConfigNode> saved)
    {
        var craft = new GameObject("vessel");
        vessel = craft.AddComponent<Vessel>();
        vessel.mainBody = FlightGlobals.Bodies[0];
        craft.AddComponent<Flight>();
        craft.AddComponent<ForceMark>();
        Part pod = NewPart("mk1pod", craft.transform, Vector3.zero, 1);
        vessel.rootPart = pod;
        var rb = pod.gameObject.AddComponent<Rigidbody>();
        rb.mass = 0.9f;
        pod.gameObject.AddComponent<SphereCollider>().radius = Flight.PodRadius;
        pod.DragCubes.Cubes.Add(new DragCube { Name = "DEFAULT", Size = new Vector3(1.25f, 1, 1.25f), Weight = 1 });
        Part main = Chute("parachuteSingle", pod, new Vector3(0, 0.95f, 0), 2, 12f, 500f);
        Part drogue = Chute("parachuteDrogue", pod, new Vector3(0.85f, 0.45f, 0), 3, 3.6f, 2500f);
        main.FindModuleImplementing<physicschuteChute>().contactDiagnostics = true;
        // A radial RealChute part with a clustered main of three canopies and a Kevlar drogue, and
        // one with more parachute records than the plug-in takes.
        RealChutePart("RC_radial", pod, new Vector3(-0.85f, 0.45f, 0), 4,
            new RealChute.Parachute { deployedDiameter = 14f, preDeployedDiameter = 2.5f, canopyCount = 3, parachuteName = "main", capName = "cap", deploymentAlt = 600 },
            new RealChute.Parachute { deployedDiameter = 2.5f, preDeployedDiameter = 0.8f, material = "Kevlar", parachuteName = "drogue", deploymentAlt = 2500 });
        RealChutePart("RC_stack", pod, new Vector3(0, 0.45f, -0.85f), 5,
            Enumerable.Range(0, 9).Select(i => new RealChute.Parachute { parachuteName = "canopy" + i }).ToArray());

        foreach (Part p in vessel.parts)
            for (int i = 0; i < p.Modules.Count; i++)
                p.Modules[i].OnLoad(saved == null ? new ConfigNode() : saved[p.partInfo.name + i]);
        foreach (Part p in vessel.parts)
            for (int i = 0; i < p.Modules.Count; i++) p.Modules[i].OnStart(PartModule.StartState.Flying);
        return new[] { main, drogue };
    }

    internal static Part RealChutePart(string name, Part pod, Vector3 at, uint id, params RealChute.Parachute[] parachutes)
    {
        Part p = NewPart(name, pod.transform, at, id);
        p.parent = pod;
        Model(p, "cap", new Vector3(0, 0.2f, 0), new Vector3(0.4f, 0.1f, 0.4f));
        var native = p.AddModule<RealChute.RealChuteModule>();
        foreach (RealChute.Parachute c in parachutes)
        {
            Model(p, c.parachuteName, new Vector3(0, 0.25f, 0), new Vector3(0.3f, 0.3f, 0.3f));
            native.parachutes.Add(c);
        }
        p.AddModule<physicschuteRealChute>();
        return p;
    }

    /// <summary>Whose housing the part shows: the stock base and cap models, or the plug-in's case.</summary>
    static string Housing(Part p)
    {
        return p.partInfo.name + " housing " + (StockHousing(p) ? "stock" : "physicschute case");
    }

    internal static bool StockHousing(Part p) { return p.FindModelTransform("base").GetComponent<MeshRenderer>().enabled; }

    static void Report(params Part[] chutes)
    {
        Console.Write("t=" + Time.fixedTime.ToString("F1") + "s height " + vessel.heightFromTerrain.ToString("F1") +
            " m, sink " + (-Vector3.Dot(vessel.srf_velocity, vessel.upAxis)).ToString("F1") + " m/s, " + vessel.situation);
        foreach (Part p in chutes)
        {
            var c = p.FindModuleImplementing<physicschuteChute>();
            Console.Write(" | " + p.partInfo.name + " " + p.FindModuleImplementing<ModuleParachute>().deploymentState +
                " \"" + c.chutePhase + "\" area " + c.areaPct.ToString("F1") + "%");
        }
        Console.WriteLine();
        foreach (Part p in vessel.parts)
        {
            var adapter = p.FindModuleImplementing<physicschuteRealChute>();
            if (adapter) Console.WriteLine("    " + p.partInfo.name + " canopies " + adapter.activeCanopies + ": " + string.Join(", ",
                p.FindModuleImplementing<RealChute.RealChuteModule>().parachutes.Take(3).Select(c => c.parachuteName + " " + c.DeploymentState +
                " x" + c.canopyCount + " " + c.currentArea.ToString("F1") + " m2")));
        }
        var drawn = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Where(f => f.name == "physicschute canopy")
            .Select(f => f.sharedMesh.bounds.size.ToString());
        Console.WriteLine("    chute force " + Flight.ChuteForce.magnitude.ToString("F2") + " kN (applied directly " +
            ForceMark.Force.magnitude.ToString("F2") + " kN), landing flare " + Flight.Flare.magnitude.ToString("F2") +
            " kN, canopy mesh drawn: " + string.Join(" ", drawn));
    }

    static Part NewPart(string name, Transform parent, Vector3 at, uint id)
    {
        var o = new GameObject(name);
        o.transform.SetParent(parent, false);
        o.transform.localPosition = at;
        Part p = o.AddComponent<Part>();
        p.partInfo = new AvailablePart { name = name };
        p.flightID = id;
        p.vessel = vessel;
        vessel.parts.Add(p);
        return p;
    }

    /// <summary>A parachute part as the game loads it: case, cap and canopy models, the stock drag
    /// cubes, ModuleParachute, and physicschuteChute from the part config patch.</summary>
    static Part Chute(string name, Part pod, Vector3 at, uint id, float width, float deployAltitude)
    {
        Part p = NewPart(name, pod.transform, at, id);
        p.parent = pod;
        Model(p, "base", new Vector3(0, 0, 0), new Vector3(0.6f, 0.3f, 0.6f));
        Model(p, "cap", new Vector3(0, 0.2f, 0), new Vector3(0.5f, 0.1f, 0.5f));
        Model(p, "canopy", new Vector3(0, 0.25f, 0), new Vector3(0.4f, 0.3f, 0.4f)).enabled = false;
        p.DragCubes.Cubes.Add(new DragCube { Name = "PACKED", Size = new Vector3(0.6f, 0.3f, 0.6f), Weight = 1 });
        p.DragCubes.Cubes.Add(new DragCube { Name = "SEMIDEPLOYED", Size = new Vector3(width / 3, width / 2, width / 3) });
        p.DragCubes.Cubes.Add(new DragCube { Name = "DEPLOYED", Size = new Vector3(width, width * 0.7f, width) });
        p.AddModule<ModuleParachute>().deployAltitude = deployAltitude;
        var chute = p.AddModule<physicschuteChute>();
        chute.windEast = 4f;
        chute.windNorth = 1.5f;
        chute.gust = 2f;
        return p;
    }

    static MeshRenderer Model(Part p, string name, Vector3 at, Vector3 size)
    {
        var o = new GameObject(name);
        o.transform.SetParent(p.transform, false);
        o.transform.localPosition = at;
        var mesh = new Mesh { name = name };
        mesh.vertices = Enumerable.Range(0, 8).Select(i => Vector3.Scale(size * 0.5f,
            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))).ToArray();
        mesh.RecalculateBounds();
        o.AddComponent<MeshFilter>().sharedMesh = mesh;
        return o.AddComponent<MeshRenderer>();
    }
}

/// <summary>Notes the force the plug-in's chutes put on the vessel's body this tick, before the
/// landing flare (order 6000) adds its own.</summary>
[DefaultExecutionOrder(5500)]
sealed class ForceMark : MonoBehaviour
{
    internal static Vector3 Force;
    void FixedUpdate() { Force = Program.vessel.rootPart.Rigidbody.force; }
}

/// <summary>The game's flight work, after every module: drag from the weighted drag cubes (drag
/// area = cube width x depth), gravity, and the air density, height and situation that the next
/// tick reads.</summary>
[DefaultExecutionOrder(10000)]
sealed class Flight : MonoBehaviour
{
    internal const float PodRadius = 0.7f;
    internal static Vector3 ChuteForce, Flare;
    readonly RaycastHit[] hits = new RaycastHit[8];

    void FixedUpdate()
    {
        Vessel vessel = Program.vessel;
        Rigidbody rb = vessel.rootPart.Rigidbody;
        Flare = rb.force - ForceMark.Force;
        ChuteForce = ForceMark.Force;
        Vector3 v = vessel.srf_velocity, up = vessel.upAxis;
        float q = 0.5f * (float)vessel.atmDensity * v.sqrMagnitude / 1000f;
        foreach (Part p in vessel.parts)
        {
            float area = p.DragCubes.Cubes.Sum(c => c.Weight * c.Size.x * c.Size.z);
            Vector3 drag = -v.normalized * (q * area);
            if (p != vessel.rootPart) ChuteForce += drag;
            rb.AddForceAtPosition(drag, p.transform.position, ForceMode.Force);
        }
        rb.AddForceAtPosition((Vector3)FlightGlobals.getGeeForceAtPosition(vessel.CoM) * rb.mass, vessel.CoM, ForceMode.Force);

        double altitude = vessel.altitude;
        vessel.atmDensity = 1.225 * Math.Exp(-altitude / 5600);
        float best = float.PositiveInfinity;
        int n = Physics.RaycastNonAlloc(vessel.CoM, -up, hits, 1e5f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++) if (!hits[i].rigidbody) best = Math.Min(best, hits[i].distance);
        vessel.heightFromTerrain = best - PodRadius;
        vessel.terrainAltitude = altitude - best;
        vessel.situation = vessel.heightFromTerrain < 0.05f ? Vessel.Situations.LANDED : Vessel.Situations.FLYING;
    }
}
