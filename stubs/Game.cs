// Stand-in for the game's types (the game's own assembly), which can't be had here: parts,
// modules, vessels, bodies, config nodes, drag cubes, the stock parachute and the texture
// database. Only the members the plug-in calls, plus the fields a host sets to lay out a flight.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    internal static Vector3d Sub(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    internal static Vector3d Add(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    internal static Vector3d Mul(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class KSPField : Attribute
{
    public bool guiActive, isPersistant;
    public string guiFormat, guiName, guiUnits;
}

public static class HighLogic
{
    public static bool LoadedSceneIsFlight, LoadedSceneIsEditor;
}

public static class TimeWarp
{
    public static float CurrentRate = 1f;
    public static int CurrentRateIndex;
}

public class ConfigNode
{
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public string GetValue(string name)
    {
        foreach (var v in values) if (v.Key == name) return v.Value;
        return null;
    }
    public bool SetValue(string name, string value, bool createIfNotFound)
    {
        for (int i = 0; i < values.Count; i++)
            if (values[i].Key == name) { values[i] = new KeyValuePair<string, string>(name, value); return true; }
        if (createIfNotFound) values.Add(new KeyValuePair<string, string>(name, value));
        return createIfNotFound;
    }
    public override string ToString()
    {
        var s = new System.Text.StringBuilder();
        foreach (var v in values) s.Append(v.Key).Append(" = ").Append(v.Value).Append('\n');
        return s.ToString();
    }
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public bool ocean;
    /// <summary>
    /// Centre in world space, radius and gravitational parameter of a spherical body; latitude and
    /// longitude are taken in the body's own frame (its transform's rotation, polar axis up).
    /// </summary>
    public Vector3d position;
    public double Radius = 600000, gravParameter = 3.5316e12;

    static Vector3d Rotate(Quaternion q, Vector3d v)
    {
        // v + 2w(u x v) + 2u x (u x v), in doubles so a point 600 km out keeps its millimetres.
        double x = q.x, y = q.y, z = q.z, w = q.w;
        double cx = y * v.z - z * v.y, cy = z * v.x - x * v.z, cz = x * v.y - y * v.x;
        return new Vector3d(v.x + 2 * (w * cx + y * cz - z * cy), v.y + 2 * (w * cy + z * cx - x * cz),
            v.z + 2 * (w * cz + x * cy - y * cx));
    }
    Vector3d Local(Vector3d world) { return Rotate(Quaternion.Inverse(transform.rotation), Vector3d.Sub(world, position)); }

    public double GetAltitude(Vector3d world) { return Vector3d.Sub(world, position).magnitude - Radius; }
    public double GetLatitude(Vector3d world, bool normalize)
    {
        Vector3d d = Local(world);
        return Math.Asin(Math.Max(-1, Math.Min(1, d.y / d.magnitude))) * 180 / Math.PI;
    }
    public double GetLongitude(Vector3d world, bool normalize)
    {
        Vector3d d = Local(world);
        double lon = Math.Atan2(d.z, d.x) * 180 / Math.PI;
        return normalize ? (lon + 360) % 360 : lon;
    }
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double a = lat * Math.PI / 180, o = lon * Math.PI / 180, r = Radius + alt;
        var local = new Vector3d(Math.Cos(a) * Math.Cos(o), Math.Sin(a), Math.Cos(a) * Math.Sin(o));
        return Vector3d.Add(position, Rotate(transform.rotation, Vector3d.Mul(local, r)));
    }
    internal Vector3d Gravity(Vector3d world)
    {
        Vector3d d = Vector3d.Sub(world, position);
        double r = d.magnitude;
        return Vector3d.Mul(d, -gravParameter / (r * r * r));
    }
}

public static class FlightGlobals
{
    /// <summary>The bodies of the flight scene; the nearest one pulls.</summary>
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        CelestialBody near = null;
        foreach (CelestialBody b in Bodies)
            if (b && (near == null || Vector3d.Sub(pos, b.position).magnitude < Vector3d.Sub(pos, near.position).magnitude)) near = b;
        return near == null ? new Vector3d() : near.Gravity(pos);
    }
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public class PQ : MonoBehaviour
{
    public MeshCollider meshCollider;
}

public class AvailablePart
{
    public string name;
}

public class DragCube
{
    public string Name;
    public Vector3 Size;
    public float Weight;
}

public class DragCubeList
{
    public readonly List<DragCube> Cubes = new List<DragCube>();
    public void SetCubeWeight(string name, float weight)
    {
        foreach (DragCube c in Cubes) if (c.Name == name) c.Weight = weight;
    }
}

public class PartModule : MonoBehaviour
{
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Splashed = 8, Flying = 16, SubOrbital = 32, Orbital = 64, Docked = 128 }
    public Part part;
    public Vessel vessel { get { return part ? part.vessel : null; } }

    // The persistent [KSPField]s are loaded and saved here, as the game does before calling the module.
    IEnumerable<FieldInfo> Persistent()
    {
        foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var a = (KSPField)Attribute.GetCustomAttribute(f, typeof(KSPField));
            if (a != null && a.isPersistant) yield return f;
        }
    }
    /// <summary>
    /// Persistent fields are loaded only by this base method here, so an override that skips
    /// base.OnLoad keeps its field defaults; the game loads them before calling OnLoad whether or
    /// not the override calls base.
    /// </summary>
    public virtual void OnLoad(ConfigNode node)
    {
        foreach (FieldInfo f in Persistent())
        {
            string v = node.GetValue(f.Name);
            if (v == null) continue;
            Type t = f.FieldType;
            f.SetValue(this, t.IsEnum ? Enum.Parse(t, v) : Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
    public virtual void OnSave(ConfigNode node)
    {
        foreach (FieldInfo f in Persistent())
            node.SetValue(f.Name, Convert.ToString(f.GetValue(this), System.Globalization.CultureInfo.InvariantCulture), true);
    }
    public virtual void OnStart(StartState state) { }
}

public class PartModuleList
{
    readonly List<PartModule> modules = new List<PartModule>();
    internal void Add(PartModule m) { modules.Add(m); }
    public int Count { get { return modules.Count; } }
    public PartModule this[int i] { get { return modules[i]; } }
    public bool Contains(string className)
    {
        foreach (PartModule m in modules) if (m.GetType().Name == className) return true;
        return false;
    }
}

public class Part : MonoBehaviour
{
    public uint flightID;
    public bool packed;
    public Part parent;
    public AvailablePart partInfo;
    public Vessel vessel;
    public readonly PartModuleList Modules = new PartModuleList();
    public readonly DragCubeList DragCubes = new DragCubeList();
    /// <summary>A part without a body of its own rides the body of the part it is fixed to.</summary>
    public Rigidbody Rigidbody { get { return GetComponentInParent<Rigidbody>(); } }

    /// <summary>Adds a module to the part, as the game does from the part config.</summary>
    public T AddModule<T>() where T : PartModule, new()
    {
        T m = gameObject.AddComponent<T>();
        m.part = this;
        Modules.Add(m);
        return m;
    }
    public T FindModuleImplementing<T>() where T : class
    {
        for (int i = 0; i < Modules.Count; i++) if (Modules[i] is T) return Modules[i] as T;
        return null;
    }
    public List<T> FindModelComponents<T>() where T : Component
    {
        return new List<T>(GetComponentsInChildren<T>(true));
    }
    public Transform FindModelTransform(string name)
    {
        foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
        return null;
    }
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public readonly List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public bool packed;
    public Situations situation = Situations.FLYING;
    /// <summary>Set by the host's flight step, as the game updates them each frame.</summary>
    public double atmDensity, terrainAltitude;
    public float heightFromTerrain = -1f;
    public bool Splashed { get { return situation == Situations.SPLASHED; } }
    public bool LandedOrSplashed { get { return situation == Situations.LANDED || Splashed; } }
    IEnumerable<Rigidbody> Bodies()
    {
        var seen = new HashSet<Rigidbody>();
        foreach (Part p in parts)
        {
            Rigidbody b = p ? p.Rigidbody : null;
            if (b && seen.Add(b)) yield return b;
        }
    }
    public float GetTotalMass()
    {
        float m = 0;
        foreach (Rigidbody b in Bodies()) m += b.mass;
        return m;
    }
    public Vector3d CoM
    {
        get
        {
            Vector3 sum = Vector3.zero; float m = 0;
            foreach (Rigidbody b in Bodies()) { sum += b.transform.position * b.mass; m += b.mass; }
            return m > 0 ? sum / m : (rootPart ? rootPart.transform.position : Vector3.zero);
        }
    }
    /// <summary>
    /// This is the mass-weighted velocity of the rigidbodies, with nothing taken away for the
    /// planet's spin because the stub body never turns; in the game the value is relative to the
    /// rotating surface.
    /// </summary>
    public Vector3d srf_velocity
    {
        get
        {
            Vector3 sum = Vector3.zero; float m = GetTotalMass();
            foreach (Rigidbody b in Bodies()) sum += b.velocity * b.mass;
            return m > 0 ? sum / m : Vector3.zero;
        }
    }
    public double altitude { get { return mainBody ? mainBody.GetAltitude(CoM) : 0; } }
    public Vector3d upAxis
    {
        get
        {
            if (!mainBody) return new Vector3d(0, 1, 0);
            Vector3d d = Vector3d.Sub(CoM, mainBody.position);
            return Vector3d.Mul(d, 1 / d.magnitude);
        }
    }
}

/// <summary>
/// The stock parachute: armed by Deploy, it opens to semi-deployed once the air is dense enough,
/// fully below deployAltitude above the ground, and cuts itself when landed slower than
/// autoCutSpeed (0 turns that off). Each state change sets its drag cubes and shows or hides the
/// canopy model.
/// </summary>
public class ModuleParachute : PartModule
{
    public enum deploymentStates { STOWED, ACTIVE, SEMIDEPLOYED, DEPLOYED, CUT }
    [KSPField(isPersistant = true)] public deploymentStates deploymentState = deploymentStates.STOWED;
    public float areaDeployed = 3f, areaSemi = 0.5f, autoCutSpeed = 0.5f, deployAltitude = 1000f, spreadAngle;
    /// <summary>Here compared with the air density (kg/m³) the host sets on the vessel.</summary>
    public float minAirPressureToOpen = 0.04f;
    public string canopyName = "canopy", capName = "cap";
    public int symmetryCount;
    public void Deploy() { if (deploymentState == deploymentStates.STOWED) Set(deploymentStates.ACTIVE); }
    public void CutParachute() { Set(deploymentStates.CUT); }
    void Set(deploymentStates state)
    {
        deploymentState = state;
        bool semi = state == deploymentStates.SEMIDEPLOYED, full = state == deploymentStates.DEPLOYED;
        // In this stub the drag cube weights switch at once, while the game's parachute blends
        // them over its semi-deployment and deployment times.
        part.DragCubes.SetCubeWeight("PACKED", semi || full ? 0 : 1);
        part.DragCubes.SetCubeWeight("SEMIDEPLOYED", semi ? 1 : 0);
        part.DragCubes.SetCubeWeight("DEPLOYED", full ? 1 : 0);
        Transform canopy = part.FindModelTransform(canopyName);
        if (canopy) foreach (Renderer r in canopy.GetComponentsInChildren<Renderer>(true)) r.enabled = semi || full;
    }
    void FixedUpdate()
    {
        Vessel v = vessel;
        if (!v) return;
        if (deploymentState == deploymentStates.ACTIVE && v.atmDensity >= minAirPressureToOpen)
            Set(deploymentStates.SEMIDEPLOYED);
        if (deploymentState == deploymentStates.SEMIDEPLOYED && v.heightFromTerrain >= 0 && v.heightFromTerrain <= deployAltitude)
            Set(deploymentStates.DEPLOYED);
        if ((deploymentState == deploymentStates.SEMIDEPLOYED || deploymentState == deploymentStates.DEPLOYED) &&
            autoCutSpeed > 0 && v.LandedOrSplashed && ((Vector3)v.srf_velocity).magnitude < autoCutSpeed)
            CutParachute();
    }
}

public class GameDatabase
{
    public static readonly GameDatabase Instance = new GameDatabase();
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    static string Root()
    {
        foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "GameData"))) return Path.Combine(d.FullName, "GameData");
        return null;
    }

    /// <summary>Loads the image at GameData/url with any of the image endings the game reads.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        Texture2D t;
        if (textures.TryGetValue(url, out t)) return t;
        string root = Root();
        if (root == null) return null;
        foreach (string ending in new[] { ".png", ".jpg", ".tga" })
        {
            string file = Path.Combine(root, url + ending);
            if (!File.Exists(file)) continue;
            using (var s = File.OpenRead(file))
            {
                var info = StbImageSharp.ImageInfo.FromStream(s);
                if (info == null) return null;
                // Only the image's size is read, so the texture here carries no pixels and
                // asNormalMap has no effect; in the game the database holds the loaded image.
                t = new Texture2D(info.Value.Width, info.Value.Height) { name = url };
            }
            textures[url] = t;
            return t;
        }
        return null;
    }
}
