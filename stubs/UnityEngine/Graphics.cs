// Stand-in for Unity's rendering, physics and animation components. Presentation is plain: meshes
// and materials keep what is set on them; nothing is drawn. Physics answers from colliders' bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum HumanBodyBodies { }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest = 54 }
    public enum LightType { Spot, Directional, Point }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Shader : Object
    {
        /// <summary>
        /// Every call returns a new Shader with the requested name, so a missing shader is never
        /// reported. Unity returns null when no shader of that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        /// <summary>
        /// Ids come from string.GetHashCode, so two names can share an id. Unity gives each
        /// property name its own id.
        /// </summary>
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Texture : Object { public FilterMode filterMode { get; set; } public TextureWrapMode wrapMode { get; set; } public int width { get; protected set; } public int height { get; protected set; } }
    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>
        /// Each read builds a new 4x4 texture whose pixels are default colors with every component
        /// zero, so it is not white. Unity returns one shared white texture.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(4, 4);
        public void Apply() { }
        public void Apply(bool mipmaps, bool noLongerReadable) { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        /// <summary>
        /// Copies the shader, the name and the set values but not the keywords. Unity's copy
        /// carries the enabled keywords too.
        /// </summary>
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source.values) values[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get; set; } = -1;
        /// <summary>
        /// Answers from the values set here plus three fixed names, not from the shader's
        /// properties as Unity does.
        /// </summary>
        public bool HasProperty(string property) => values.ContainsKey(property) || property == "_Color" || property == "_BaseColor" || property == "_MainTex";
        /// <summary>
        /// Always true, whatever the id or shader. Unity checks whether the shader has that
        /// property.
        /// </summary>
        public bool HasProperty(int id) => true;
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string property, float value) => values[property] = value;
        public float GetFloat(string property) => values.TryGetValue(property, out var v) && v is float f ? f : 0f;
        public void SetInt(string property, int value) => values[property] = (float)value;
        public void SetVector(string property, Vector4 value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Mesh : Object
    {
        List<Vector3> vertexList = new List<Vector3>(), normalList = new List<Vector3>();
        List<Vector2> uvList = new List<Vector2>();
        List<Color> colorList = new List<Color>();
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Rendering.IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public int vertexCount => vertexList.Count;
        public int subMeshCount { get => subMeshes.Count; set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); while (subMeshes.Count > value && value > 0) subMeshes.RemoveAt(subMeshes.Count - 1); } }
        public Vector3[] vertices { get => vertexList.ToArray(); set => vertexList = new List<Vector3>(value); }
        public Vector3[] normals { get => normalList.ToArray(); set => normalList = new List<Vector3>(value); }
        public Vector2[] uv { get => uvList.ToArray(); set => uvList = new List<Vector2>(value); }
        public Color[] colors { get => colorList.ToArray(); set => colorList = new List<Color>(value); }
        public int[] triangles { get => subMeshes.SelectMany(s => s).ToArray(); set { subMeshes.Clear(); subMeshes.Add((int[])value.Clone()); } }
        public void Clear() { vertexList.Clear(); normalList.Clear(); uvList.Clear(); colorList.Clear(); subMeshes.Clear(); subMeshes.Add(new int[0]); bounds = default; }
        public void SetVertices(List<Vector3> values) => vertexList = new List<Vector3>(values);
        public void SetNormals(List<Vector3> values) => normalList = new List<Vector3>(values);
        /// <summary>
        /// UVs for any channel but 0 are dropped, unlike Unity, which keeps each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> values) { if (channel == 0) uvList = new List<Vector2>(values); }
        public void SetColors(List<Color> values) => colorList = new List<Color>(values);
        public void SetTriangles(List<int> values, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); subMeshes[submesh] = values.ToArray(); }
        public void SetTriangles(int[] values, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); subMeshes[submesh] = (int[])values.Clone(); }
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public void RecalculateBounds() { if (vertexList.Count == 0) { bounds = default; return; } var b = new Bounds(vertexList[0], Vector3.zero); foreach (var v in vertexList) b.Encapsulate(v); bounds = b; }
        /// <summary>
        /// Every normal becomes up, whatever the triangles. Unity computes normals from the faces.
        /// </summary>
        public void RecalculateNormals() { normalList = vertexList.Select(_ => Vector3.up).ToList(); }
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class Renderer : Component
    {
        bool on = true;
        Material[] mats = new Material[0];
        public bool enabled { get => on; set => on = value; }
        /// <summary>
        /// Only mirrors enabled. Unity reports whether any camera renders the object.
        /// </summary>
        public bool isVisible => on;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        /// <summary>
        /// Each read replaces slot 0 with a fresh copy, so two reads give two different materials.
        /// Unity makes an instance only on first access and returns that same instance afterwards.
        /// </summary>
        public Material material { get { if (mats.Length > 0 && mats[0] != null) mats[0] = new Material(mats[0]); return sharedMaterial; } set => sharedMaterial = value; }
        /// <summary>
        /// Returns a copy of the shared array without instancing any material, unlike Unity, which
        /// instantiates each one.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public Bounds bounds { get { var f = GetComponent<MeshFilter>(); var m = f != null ? f.sharedMesh : (this as SkinnedMeshRenderer)?.sharedMesh; if (m == null) return new Bounds(transform.position, Vector3.zero); var b = m.bounds; var w = new Bounds(transform.TransformPoint(b.center), Vector3.zero); foreach (var sx in new[] { -1, 1 }) foreach (var sy in new[] { -1, 1 }) foreach (var sz in new[] { -1, 1 }) w.Encapsulate(transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(sx, sy, sz)))); return w; } }
        public Bounds localBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } public Transform[] bones { get; set; } = new Transform[0]; public Transform rootBone { get; set; } }
    /// <summary>
    /// The getter hands back the shared mesh itself. Unity's mesh getter gives an instanced copy
    /// the first time it is read.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public Vector3 GetPosition(int index) => points[index];
        public float startWidth { get; set; } public float endWidth { get; set; } public bool useWorldSpace { get; set; } = true;
        public Color startColor { get; set; } public Color endColor { get; set; }
        public int numCapVertices { get; set; } public int numCornerVertices { get; set; }
    }

    public class Light : Behaviour { public LightType type { get; set; } public Color color { get; set; } public float intensity { get; set; } public float range { get; set; } public float spotAngle { get; set; } }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60;
        public Vector3 WorldToScreenPoint(Vector3 p) { var l = transform.InverseTransformPoint(p); float f = Screen.height / 2f / Mathf.Sin(fieldOfView * Mathf.Deg2Rad / 2) * Mathf.Cos(fieldOfView * Mathf.Deg2Rad / 2); return l.z == 0 ? new Vector3(0, 0, 0) : new Vector3(Screen.width / 2f + l.x / l.z * f, Screen.height / 2f + l.y / l.z * f, l.z); }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        public bool isHuman => bones.Count > 0;
        public float speed { get; set; } = 1;
        public Transform GetBoneTransform(HumanBodyBones bone) => bones.TryGetValue(bone, out var t) ? t : null;
        /// <summary>Stand-in only: lets the host give a humanoid its bones.</summary>
        public void SetBone(HumanBodyBones bone, Transform t) => bones[bone] = t;
    }

    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            internal ParticleSystem system;
            public MinMaxGradient startColor { get => system.color; set => system.color = value; }
            public bool loop { get; set; }
            public bool playOnAwake { get; set; }
            public int maxParticles { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public float gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemStopAction stopAction { get; set; }
        }
        public struct EmissionModule { public bool enabled { get; set; } }
        public struct ShapeModule { public bool enabled { get; set; } public ParticleSystemShapeType shapeType { get; set; } public float radius { get; set; } }
        public struct CollisionModule { public bool enabled { get; set; } }
        public struct TriggerModule { public bool enabled { get; set; } }
        public struct SubEmittersModule { public bool enabled { get; set; } }
        public struct LightsModule { public bool enabled { get; set; } }
        public struct TrailModule { public bool enabled { get; set; } }
        public struct MinMaxCurve { public float min, max; public MinMaxCurve(float min, float max) { this.min = min; this.max = max; } }
        public struct MinMaxGradient { public Color color; public MinMaxGradient(Color c) { color = c; } public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c); }
        internal MinMaxGradient color;
        bool playing, paused;
        /// <summary>
        /// Only startColor writes through to the system. The other MainModule properties live on
        /// the returned struct copy, so values set on them are lost by the next read, unlike Unity,
        /// whose module setters change the system.
        /// </summary>
        public MainModule main => new MainModule { system = this };
        /// <summary>
        /// These modules are default structs with no link to the system, so enabled always reads
        /// false and writes are lost.
        /// </summary>
        public EmissionModule emission => default;
        public ShapeModule shape => default;
        public CollisionModule collision => default;
        public TriggerModule trigger => default;
        public SubEmittersModule subEmitters => default;
        public LightsModule lights => default;
        public TrailModule trails => default;
        public bool isPlaying => playing;
        public bool isPaused => paused;
        public bool isStopped => !playing && !paused;
        public void Play(bool withChildren = true) { playing = true; paused = false; }
        public void Pause(bool withChildren = true) { paused = playing; playing = false; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting) { playing = paused = false; }
        public void Clear() { }
        public void Emit(int count) { }
    }
    public class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode { get; set; } }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class Collider : Component
    {
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds { get { var r = GetComponent<Renderer>(); return r != null ? r.bounds : new Bounds(transform.position, Vector3.one); } }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one; public Vector3 center { get; set; }
        public override Bounds bounds { get { var b = new Bounds(transform.TransformPoint(center), Vector3.zero); foreach (var sx in new[] { -.5f, .5f }) foreach (var sy in new[] { -.5f, .5f }) foreach (var sz in new[] { -.5f, .5f }) b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size, new Vector3(sx, sy, sz)))); return b; } }
    }
    /// <summary>
    /// Only the center is transformed, so the box ignores the transform's rotation and scale, which
    /// Unity applies to the capsule.
    /// </summary>
    public class CapsuleCollider : Collider { public float radius { get; set; } = .5f; public float height { get; set; } = 2; public Vector3 center { get; set; } public override Bounds bounds => new Bounds(transform.TransformPoint(center), new Vector3(radius * 2, height, radius * 2)); }
    /// <summary>
    /// Gets the base bounds from a renderer or a unit box; sharedMesh and convex play no part,
    /// while Unity uses them for the collider's shape.
    /// </summary>
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }
    public class Rigidbody : Component
    {
        bool sleeping;
        public bool isKinematic { get; set; } public bool detectCollisions { get; set; } = true; public bool useGravity { get; set; } = true;
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; } public Vector3 linearVelocity { get; set; } public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// Nothing here clears sleeping again, so IsSleeping stays true after Sleep. Unity wakes a
        /// body when forces or contacts act on it.
        /// </summary>
        public void Sleep() { sleeping = true; linearVelocity = angularVelocity = Vector3.zero; }
        public bool IsSleeping() => sleeping;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal; public float distance; internal Collider hit;
        public Collider collider => hit;
        public Transform transform => hit?.transform;
    }

    /// <summary>Stand-in physics: rays and overlaps tested against enabled colliders' world bounds.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1, IgnoreRaycastLayer = 4;
        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
            .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(q == QueryTriggerInteraction.Ignore && c.isTrigger));
        static bool Cast(Bounds b, Vector3 origin, Vector3 dir, float max, out float distance)
        {
            distance = 0; float tMin = 0, tMax = max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f) { if (origin[i] < b.min[i] || origin[i] > b.max[i]) return false; continue; }
                float a = (b.min[i] - origin[i]) / dir[i], c = (b.max[i] - origin[i]) / dir[i];
                tMin = Math.Max(tMin, Math.Min(a, c)); tMax = Math.Min(tMax, Math.Max(a, c)); if (tMin > tMax) return false;
            }
            // A ray starting inside a box gets distance 0 and counts as a hit. Unity's raycasts do
            // not report colliders that contain the origin.
            distance = tMin; return true;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            direction = direction.normalized; var hits = new List<RaycastHit>();
            // Hits are tested against axis-aligned world bounds, not the collider's shape. The
            // normal is always the reversed ray direction rather than the surface normal Unity
            // gives.
            foreach (var c in Live(layerMask, q)) if (Cast(c.bounds, origin, direction, maxDistance, out float d)) hits.Add(new RaycastHit { hit = c, distance = d, point = origin + direction * d, normal = -direction });
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(RaycastAll(origin, direction, maxDistance, layerMask, q), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q), results);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { var all = RaycastAll(origin, direction, maxDistance, layerMask, q); hit = all.FirstOrDefault(); return all.Length > 0; }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(origin, direction, maxDistance, layerMask, q).Length > 0;
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, (end - start).magnitude, layerMask, q);
        /// <summary>
        /// The radius is ignored and this is a plain ray, unlike Unity's swept sphere.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(origin, direction, maxDistance, layerMask, q);
        /// <summary>
        /// Casts one ray from the capsule's midpoint, ignoring its radius and end points.
        /// </summary>
        public static int CapsuleCastNonAlloc(Vector3 p1, Vector3 p2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastNonAlloc((p1 + p2) * .5f, direction, results, maxDistance, layerMask, q);
        /// <summary>
        /// The orientation is ignored and the box stays axis-aligned, unlike Unity.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { var box = new Bounds(center, halfExtents * 2); return Live(layerMask, q).Where(c => c.bounds.Intersects(box)).ToArray(); }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(OverlapBox(center, halfExtents, orientation, layerMask, q), results);
        public static int OverlapCapsuleNonAlloc(Vector3 p0, Vector3 p1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { var b = new Bounds(p0, Vector3.one * radius * 2); b.Encapsulate(new Bounds(p1, Vector3.one * radius * 2)); return Fill(Live(layerMask, q).Where(c => c.bounds.Intersects(b)).ToArray(), results); }
        public static void SyncTransforms() { }
        static int Fill<T>(T[] found, T[] results) { int n = Math.Min(found.Length, results.Length); Array.Copy(found, results, n); return n; }
    }

    public class Font : Object { public static Font CreateDynamicFontFromOSFont(string name, int size) => new Font { name = name }; }
    /// <summary>
    /// Returns an empty sprite, ignoring the texture, rect and pivot, unlike Unity.
    /// </summary>
    public class Sprite : Object { public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite(); }
}
