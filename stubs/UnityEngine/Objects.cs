// Stand-in for the engine's object model (UnityEngine), which can't be had here: game objects with
// components, a transform hierarchy with local and world poses, meshes, materials, textures, a
// rigidbody that takes forces, time, the debug log and the engine's update loop. Only the members
// the plug-in calls, plus the few setters a host needs to lay out a scene and run it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum ForceMode { Force = 0, Impulse = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        internal bool destroyed;
        public static implicit operator bool(Object o) { return o is object && !o.destroyed; }
        /// <summary>Every live component of type T on an active game object.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            GameObject.live.RemoveAll(g => !g);
            return GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).Where(c => c).ToArray();
        }
        /// <summary>
        /// Destroys at once: the messages, the destroyed flag and the removal from the game
        /// object's component list all happen in this call, whereas Unity's Destroy defers the
        /// actual destruction until after the current update loop, so there an object stays usable
        /// for the rest of that frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            // As the engine does, a destroyed script is disabled first, then told it is destroyed.
            var script = o as MonoBehaviour;
            if (script != null)
            {
                if (script.enabled && script.gameObject.activeInHierarchy) script.Call("OnDisable");
                script.Call("OnDestroy");
            }
            o.destroyed = true;
            var go = o as GameObject;
            if (go != null)
            {
                foreach (Component c in go.components.ToArray()) Destroy(c);
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null, true);
            }
            var component = o as Component;
            if (component != null && component.gameObject) component.gameObject.components.Remove(component);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public int layer;
        public bool activeSelf { get; private set; }
        internal static readonly List<GameObject> live = new List<GameObject>();
        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t; t = t.parent)
                    if (!t.gameObject.activeSelf) return false;
                return true;
            }
        }
        /// <summary>
        /// Only sets the flag; Unity's SetActive also sends OnEnable or OnDisable to the scripts
        /// whose active state changes.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        /// <summary>
        /// Sends no Awake or OnEnable to a new script, unlike Unity's AddComponent, which calls
        /// them before returning.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            components.Add(c);
            return c;
        }
        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T && c) return c as T;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) where T : class
        {
            result.Clear();
            Collect(transform, includeInactive, result);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> result) where T : class
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components) if (c is T && c) result.Add(c as T);
            foreach (Transform child in t.children) Collect(child, includeInactive, result);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        public MonoBehaviour() { all.Add(this); }
        /// <summary>Calls the engine message of that name (public or private) if the script has it.</summary>
        internal void Call(string message)
        {
            MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(this, null);
        }
    }

    /// <summary>
    /// The engine's update loop: one fixed step calls FixedUpdate on every live script in execution
    /// order, then runs the physics step; a frame calls Update and LateUpdate.
    /// </summary>
    public static class PlayerLoop
    {
        static void Send(string message)
        {
            MonoBehaviour.all.RemoveAll(b => !b);
            var order = MonoBehaviour.all.Select(b => new { b, a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder)) })
                .OrderBy(x => x.a == null ? 0 : x.a.order).Select(x => x.b).ToArray();
            // Only the named message is sent; Awake, OnEnable and Start, which Unity calls before
            // a script's first update, are never sent here.
            foreach (MonoBehaviour b in order)
                if (b && b.enabled && b.gameObject.activeInHierarchy) b.Call(message);
        }
        public static void FixedStep()
        {
            Send("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Time.fixedTime += Time.fixedDeltaTime;
        }
        public static void Frame()
        {
            Time.time = Time.fixedTime;
            Time.frameCount++;
            Send("Update");
            Send("LateUpdate");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            if (parent) parent.children.Remove(this);
            parent = p;
            if (p) p.children.Add(this);
            // Only position and rotation are restored; Unity's SetParent with worldPositionStays
            // also adjusts localScale to keep the world scale, while here localScale is left as it
            // was, so lossyScale changes with the new parent's scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t; t = t.parent) if (t == other) return true;
            return false;
        }
        public Vector3 lossyScale { get { return parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale; } }
        public Quaternion rotation
        {
            get { return parent ? parent.rotation * localRotation : localRotation; }
            set { localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value; }
        }
        public Vector3 position
        {
            get { return parent ? parent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = parent ? parent.InverseTransformPoint(value) : value; }
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, q = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? q.x / s.x : 0, s.y != 0 ? q.y / s.y : 0, s.z != 0 ? q.z / s.z : 0);
        }
    }

    /// <summary>Takes forces until the host's physics step integrates them.</summary>
    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        public Rigidbody() { all.Add(this); }
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 velocity, angularVelocity;
        /// <summary>Force summed since the last physics step; impulses count as force over that step.</summary>
        public Vector3 force;
        public Vector3 GetPointVelocity(Vector3 point)
        {
            return velocity + Vector3.Cross(angularVelocity, point - transform.position);
        }
        public void AddForceAtPosition(Vector3 f, Vector3 position, ForceMode mode)
        {
            // The position is ignored, so no torque or angular velocity results, unlike Unity,
            // which turns a force applied off the centre of mass into torque; an impulse is stored
            // as the force that gives the same velocity change over one fixed step, e.g. an
            // impulse of 1 with fixedDeltaTime 0.02 adds a force of 50.
            force += mode == ForceMode.Impulse ? f / Time.fixedDeltaTime : f;
        }
    }

    public class Shader : Object
    {
        /// <summary>The engine holds every built-in shader, so any name is found.</summary>
        public static Shader Find(string name) { return string.IsNullOrEmpty(name) ? null : new Shader { name = name }; }
    }

    public class Texture : Object
    {
        public int width, height, anisoLevel;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Material : Object
    {
        public readonly Shader shader;
        public Color color = new Color(1, 1, 1, 1);
        public Texture mainTexture;
        public Material(Shader shader) { this.shader = shader; }
    }

    public class MaterialPropertyBlock { internal readonly Dictionary<string, object> values = new Dictionary<string, object>(); }

    public class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;
        public bool dynamic { get; private set; }
        public Vector3[] vertices { get { return (Vector3[])vertexArray.Clone(); } set { vertexArray = (Vector3[])value.Clone(); } }
        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (value < subMeshes.Count) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] s in subMeshes) all.AddRange(s); return all.ToArray(); }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public void MarkDynamic() { dynamic = true; }
        public void SetVertices(List<Vector3> v) { vertexArray = v.ToArray(); }
        /// <summary>
        /// Only channel 0 is kept and other channels are dropped, unlike Unity, which stores the
        /// other UV channels as well.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); }
        public void SetTriangles(int[] t, int submesh) { SetTriangles(new List<int>(t), submesh, true); }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds)
        {
            foreach (int i in t)
                if (i < 0 || i >= vertexArray.Length) throw new ArgumentException("Mesh.SetTriangles: index out of bounds");
            subMeshes[submesh] = t.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexArray.Length];
            foreach (int[] s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(vertexArray[s[i + 1]] - vertexArray[s[i]], vertexArray[s[i + 2]] - vertexArray[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }
        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.values.Clear();
            foreach (var kv in properties.values) block.values[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            properties.values.Clear();
            foreach (var kv in block.values) properties.values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public bool orthographic;
        /// <summary>
        /// pixelHeight and projectionMatrix are fixed values that follow no screen or field-of-view
        /// setting, unlike Unity's camera, which derives them from its render target and settings.
        /// </summary>
        public int pixelHeight = 1080;
        /// <summary>m11 is 1/tan(half the vertical field of view): 60 degrees here.</summary>
        public Matrix4x4 projectionMatrix = new Matrix4x4 { m11 = 1.7320508f };
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f, fixedTime, time, timeScale = 1f;
        public static int frameCount;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }
}
