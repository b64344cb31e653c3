// Stand-in for the Unity engine's core: objects, components, transforms and the frame loop that
// the example host drives. Not Unity; it holds the state src/ reads and nothing it only shows.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum CursorLockMode { None, Locked, Confined }

    public class Object
    {
        static int nextId;
        internal static readonly List<Object> All = new List<Object>();
        int id = ++nextId;
        internal void NewId() { id = ++nextId; All.Add(this); }
        internal bool destroyed;
        string nameValue = "";
        /// <summary>A component shares its GameObject's name, as in Unity.</summary>
        public string name { get => this is Component c && c.owner != null ? c.owner.name : nameValue; set { if (this is Component c && c.owner != null) c.owner.name = value; else nameValue = value; } }
        public HideFlags hideFlags { get; set; }
        public Object() { All.Add(this); }
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        /// <summary>
        /// Destruction happens at once here, and the delay overload ignores its delay, while Unity
        /// defers destruction to the end of the frame or until the delay has passed.
        /// </summary>
        public static void Destroy(Object o) { DestroyImmediate(o); }
        public static void Destroy(Object o, float delay) { DestroyImmediate(o); }
        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) { foreach (var c in go.components.ToArray()) DestroyImmediate(c); foreach (Transform child in go.transform.children.ToArray()) DestroyImmediate(child.gameObject); go.transform.SetParent(null); }
            else if (o is Component c) { if (c is Transform) return; c.gameObject.components.Remove(c); if (c is MonoBehaviour mb) mb.Call("OnDestroy"); }
            o.destroyed = true; All.Remove(o);
        }
        /// <summary>
        /// This does nothing, so the object stays in its scene, whereas Unity moves it into the
        /// DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { var c = (T)Clone(original, null); Transform t = c is GameObject g ? g.transform : (c as Component)?.transform; if (t != null) t.SetPositionAndRotation(position, rotation); return c; }
        static Object Clone(Object original, Transform parent)
        {
            // Clones keep the original's name without Unity's "(Clone)" suffix, and their
            // MonoBehaviours get no Awake or OnEnable.
            if (original is GameObject go) { var copy = go.Copy(); copy.transform.SetParent(parent, false); return copy; }
            if (original is Component c) { var copy = c.gameObject.Copy(); copy.transform.SetParent(parent, false); return copy.GetComponent(c.GetType()); }
            var clone = (Object)original.MemberwiseClone(); clone.NewId(); return clone;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        /// <summary>
        /// The sort mode is ignored, and GameObjects are returned even when inactive, which Unity
        /// leaves out unless inactive objects are asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
            => All.OfType<T>().Where(o => inactive == FindObjectsInactive.Include || !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode mode) => All.Where(type.IsInstanceOfType).Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public SceneManagement.Scene scene => transform.root.gameObject.sceneValue;
        internal SceneManagement.Scene sceneValue = SceneManagement.SceneManager.GetActiveScene();
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = (Transform)Attach(typeof(Transform), this); }
        public GameObject(string name, params Type[] types) : this(name) { foreach (var t in types) AddComponent(t); }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// OnEnable or OnDisable goes to every MonoBehaviour below, disabled ones and those under
        /// inactive children included, while Unity notifies only enabled components whose
        /// activeInHierarchy actually changes.
        /// </summary>
        public void SetActive(bool value) { if (active == value) return; active = value; foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true)) mb.Call(value ? "OnEnable" : "OnDisable"); }
        public bool CompareTag(string value) => tag == value;
        /// <summary>
        /// This matches by name only, so a path with '/' finds no nested object, while Unity
        /// follows such a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => All.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        /// <summary>
        /// Every primitive type gets the same eight-corner unit box mesh and a BoxCollider, while
        /// Unity gives each type its own mesh and all but the cube another collider type.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) { var g = new GameObject(type.ToString()); var mesh = new Mesh { name = type.ToString() }; var v = new Vector3[8]; for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - .5f, ((i >> 1) & 1) - .5f, ((i >> 2) & 1) - .5f); mesh.vertices = v; mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }; mesh.normals = v.Select(p => p.normalized).ToArray(); mesh.uv = v.Select(p => new Vector2(p.x + .5f, p.y + .5f)).ToArray(); mesh.RecalculateBounds(); g.AddComponent<MeshFilter>().sharedMesh = mesh; g.AddComponent<MeshRenderer>(); g.AddComponent<BoxCollider>(); return g; }
        static Component Attach(Type type, GameObject owner) { var c = (Component)Activator.CreateInstance(type, true); c.owner = owner; c.name = owner.name; owner.components.Add(c); if (c is ParticleSystem) Attach(typeof(ParticleSystemRenderer), owner); return c; }
        public Component AddComponent(Type type)
        {
            // A RectTransform takes the plain Transform's place, as in Unity.
            if (type == typeof(RectTransform) && !(transform is RectTransform))
            {
                var old = transform; var rect = (RectTransform)Attach(type, this); components.Remove(rect); components[0] = rect; transform = rect;
                rect.localPosition = old.localPosition; rect.localRotation = old.localRotation; rect.localScale = old.localScale; rect.SetParent(old.parent, false); old.SetParent(null, false);
                foreach (var child in old.children.ToArray()) child.SetParent(rect, false);
                return rect;
            }
            // Awake runs even on an inactive GameObject, where Unity waits for first activation,
            // and RequireComponent and DisallowMultipleComponent are not applied.
            var c = Attach(type, this); if (c is MonoBehaviour mb) { mb.Call("Awake"); if (activeInHierarchy) mb.Call("OnEnable"); } return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => transform.GetComponent(type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inactive) => transform.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inactive) => transform.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        internal GameObject Copy()
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, active = active };
            copy.transform.localPosition = transform.localPosition; copy.transform.localRotation = transform.localRotation; copy.transform.localScale = transform.localScale;
            foreach (var c in components) if (!(c is Transform)) { var n = (Component)c.CloneShallow(); n.owner = copy; copy.components.Add(n); }
            foreach (var child in transform.children.ToArray()) child.gameObject.Copy().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        internal object CloneShallow() { var c = (Component)MemberwiseClone(); c.NewId(); return c; }
        public bool CompareTag(string value) => owner.tag == value;
        public T GetComponent<T>() { foreach (var c in owner.components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) => owner.components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => owner.components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool inactive) => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inactive)
        {
            var list = new List<T>(); void Walk(Transform t) { if (!inactive && !t.gameObject.activeSelf) return; list.AddRange(t.gameObject.components.OfType<T>()); foreach (var c in t.children) Walk(c); }
            Walk(transform); return list.ToArray();
        }
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) { var c = t.GetComponent<T>(); if (c != null) return c; } return default; }
        /// <summary>
        /// The flag is ignored and inactive parents are always searched, while Unity skips inactive
        /// GameObjects unless told to include them.
        /// </summary>
        public T GetComponentInParent<T>(bool inactive) => GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() { var list = new List<T>(); for (var t = transform; t != null; t = t.parent) list.AddRange(t.GetComponents<T>()); return list.ToArray(); }
    }

    public class Behaviour : Component
    {
        bool on = true;
        /// <summary>
        /// OnEnable or OnDisable runs even when the GameObject is inactive, where Unity calls
        /// neither.
        /// </summary>
        public bool enabled { get => on; set { if (on == value) return; on = value; if (this is MonoBehaviour mb) mb.Call(value ? "OnEnable" : "OnDisable"); } }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal void Call(string method)
        {
            var m = GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(this, null);
        }
        /// <summary>
        /// The routine's first step runs in the next PlayerLoop.Frame, not at once as in Unity, and
        /// every yielded value, WaitForSeconds included, just waits one frame.
        /// </summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) { var c = new Coroutine { Routine = routine, Owner = this }; Coroutine.Running.Add(c); return c; }
        public void StopCoroutine(Coroutine routine) { Coroutine.Running.Remove(routine); }
        public void StopAllCoroutines() { Coroutine.Running.RemoveAll(c => c.Owner == this); }
        /// <summary>
        /// This runs the method at once, ignoring the delay, and CancelInvoke below does nothing.
        /// </summary>
        public void Invoke(string method, float delay) { Call(method); }
        public void CancelInvoke() { }
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal System.Collections.IEnumerator Routine; internal MonoBehaviour Owner;
    }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { public WaitForSeconds(float seconds) { } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Drives the frames the engine would run: Start, Update, coroutines, LateUpdate.</summary>
    public static class PlayerLoop
    {
        public static void Frame(float deltaTime)
        {
            // deltaTime takes the raw step while time advances by the scaled one, while Unity
            // scales deltaTime by timeScale too.
            Time.deltaTime = deltaTime; Time.unscaledDeltaTime = deltaTime; Time.time += deltaTime * Time.timeScale; Time.unscaledTime += deltaTime; Time.realtimeSinceStartup += deltaTime; Time.frameCount++;
            var live = Object.All.OfType<MonoBehaviour>().Where(m => m.isActiveAndEnabled).ToArray();
            foreach (var m in live) if (!m.started && !m.destroyed) { m.started = true; m.Call("Start"); }
            foreach (var m in live) if (!m.destroyed && m.isActiveAndEnabled) m.Call("Update");
            foreach (var c in Coroutine.Running.ToArray()) if (!c.Owner.destroyed && !c.Routine.MoveNext()) Coroutine.Running.Remove(c);
            foreach (var m in live) if (!m.destroyed && m.isActiveAndEnabled) m.Call("LateUpdate");
        }
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentValue;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentValue != null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.children.IndexOf(this);
        public void SetSiblingIndex(int index) { if (parentValue == null) return; parentValue.children.Remove(this); parentValue.children.Insert(Math.Min(index, parentValue.children.Count), this); }
        public void SetAsLastSibling() { if (parentValue != null) { parentValue.children.Remove(this); parentValue.children.Add(this); } }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public System.Collections.IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform value) => SetParent(value, true);
        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            if (parentValue != null) parentValue.children.Remove(this);
            parentValue = value; if (value != null) value.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parentValue) if (t == other) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part || c.gameObject.name == part); if (t == null) return null; }
            return t;
        }
        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void LookAt(Vector3 target) { var d = target - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d); }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) { var s = lossyScale; var l = Quaternion.Inverse(rotation) * (p - position); return new Vector3(s.x == 0 ? 0 : l.x / s.x, s.y == 0 ? 0 : l.y / s.y, s.z == 0 ? 0 : l.z / s.z); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime = 1f / 60f, unscaledDeltaTime = 1f / 60f, timeScale = 1f, realtimeSinceStartup;
        public static double timeAsDouble => time;
        public static double unscaledTimeAsDouble => unscaledTime;
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static int frameCount;
    }

    public static class Application
    {
        public static bool isFocused = true, isPlaying = true;
        public static string version = "1.0", persistentDataPath = System.IO.Path.GetTempPath(), dataPath = AppContext.BaseDirectory;
        public static bool isBatchMode => true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState = CursorLockMode.None;
        public static bool visible = true;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode mode) { }
    }
    public enum CursorMode { Auto, ForceSoftware }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static float dpi = 96;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This creates the object without calling Awake or OnEnable, which Unity calls on a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
    /// <summary>Public fields to JSON and back, through System.Text.Json.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json also writes public properties and leaves out private [SerializeField]
        /// fields, the reverse of Unity's JsonUtility on both counts.
        /// </summary>
        static System.Text.Json.JsonSerializerOptions Options(bool pretty) => new System.Text.Json.JsonSerializerOptions { IncludeFields = true, WriteIndented = pretty };
        public static string ToJson(object value, bool prettyPrint = false) => System.Text.Json.JsonSerializer.Serialize(value, value.GetType(), Options(prettyPrint));
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, Options(false));
    }
    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static Object Load(string path) => assets.TryGetValue(path, out var asset) ? asset : null;
        /// <summary>Stand-in only: the game's resource files, added by the host.</summary>
        public static void Add(string path, Object asset) => assets[path] = asset;
        /// <summary>
        /// This returns a new empty instance on every call rather than the engine's built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Activator.CreateInstance(typeof(T), true);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.All.Where(type.IsInstanceOfType).ToArray();
    }

    /// <summary>
    /// The order is ignored, and PlayerLoop calls scripts in the order they were registered.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
}
