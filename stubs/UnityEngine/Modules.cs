// Stand-in for Unity's UI, EventSystems, InputSystem, SceneManagement and AI modules. UI holds the
// text and values set on it (the example host prints them); input keys are pressed by the host;
// the navigation mesh is an open floor where every point is reachable.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum AdditionalCanvasShaderChannels { None = 0 }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 point) { var p = camera == null ? point : camera.WorldToScreenPoint(point); return new Vector2(p.x, p.y); }
    }
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } public Vector2 anchorMax { get; set; } = Vector2.one;
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; } public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; } public Vector2 offsetMax { get; set; }
        /// <summary>
        /// The size comes from sizeDelta alone, ignoring anchors and the parent's size, unlike
        /// Unity, where stretched anchors add the parent's size.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        public void GetWorldCorners(Vector3[] corners) { var r = rect; corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax)); corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin)); }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } public int sortingOrder { get; set; } public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1; public Camera worldCamera { get; set; }
    }
    public sealed class CanvasGroup : Behaviour { public float alpha { get; set; } = 1; public bool interactable { get; set; } = true; public bool blocksRaycasts { get; set; } = true; }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white; public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Material material { get; set; }
    }
    public class MaskableGraphic : Graphic { }
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = ""; public Font font { get; set; } public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; } public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true; public bool resizeTextForBestFit { get; set; }
        /// <summary>
        /// Width is guessed as half the font size per character, and height as 1.2 times the font
        /// size per line with no wrapping, unlike Unity, which measures the font's glyphs.
        /// </summary>
        public float preferredWidth => text.Length * fontSize * .5f;
        public float preferredHeight => (text.Split('\n').Length) * fontSize * 1.2f;
        public int resizeTextMinSize { get; set; } public int resizeTextMaxSize { get; set; }
    }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; } public Type type { get; set; } public FillMethod fillMethod { get; set; } public int fillOrigin { get; set; } public float fillAmount { get; set; } = 1;
    }
    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint }
        public bool interactable { get; set; } = true; public Graphic targetGraphic { get; set; } public Transition transition { get; set; }
        public Navigation navigation { get; set; } public ColorBlock colors { get; set; }
    }
    public struct Navigation { public enum Mode { None = 0, Automatic = 3 } public Mode mode; }
    public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor; public float colorMultiplier, fadeDuration; }
    public class Button : Selectable
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; } public Vector2 referenceResolution { get; set; } public float matchWidthOrHeight { get; set; } public float scaleFactor { get; set; } = 1;
    }
    public sealed class GraphicRaycaster : Behaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class BaseInputModule : UIBehaviour { }
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public bool sendNavigationEvents { get; set; } = true;
        /// <summary>
        /// Only stores the object; no select or deselect events are sent, unlike Unity.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        /// <summary>
        /// Always false here, unlike Unity, which checks whether the pointer is over a UI object.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public sealed class KeyControl
    {
        internal int pressedFrame = -1, releasedFrame = -1; internal bool down;
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
    }

    /// <summary>Stand-in keyboard: the host presses and releases keys between frames.</summary>
    public sealed class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public KeyControl this[Key key] { get { if (key == Key.None) return null; if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl(); return k; } }
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl escapeKey => this[Key.Escape];
        /// <summary>Stand-in only: presses (true) or releases (false) a key from the next frame on.</summary>
        public void Set(Key key, bool down) { var k = this[key]; if (k.down == down) return; k.down = down; if (down) k.pressedFrame = Time.frameCount + 1; else k.releasedFrame = Time.frameCount + 1; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public sealed class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}

namespace UnityEngine.SceneManagement
{
    public struct SceneHandle
    {
        int value;
        public static implicit operator int(SceneHandle handle) => handle.value;
        public static implicit operator SceneHandle(int value) => new SceneHandle { value = value };
    }
    public struct Scene
    {
        public string name { get; internal set; }
        public SceneHandle handle { get; internal set; }
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects() { var self = this; return Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(g => g.transform.parent == null && g.scene.handle == self.handle).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }
    public static class SceneManager
    {
        /// <summary>
        /// The active scene stays fixed until the host calls SetActiveScene; no scene is ever
        /// loaded.
        /// </summary>
        static Scene active = new Scene { name = "CasinoScene", handle = 1 };
        public static Scene GetActiveScene() => active;
        /// <summary>Stand-in only: the host switches the active scene.</summary>
        public static void SetActiveScene(string name, int handle) { active = new Scene { name = name, handle = handle }; }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { go.sceneValue = scene; }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public struct NavMeshHit { public Vector3 position; public float distance; public bool hit; public int mask; }
    public struct NavMeshQueryFilter { public int agentTypeID { get; set; } public int areaMask { get; set; } }
    public struct NavMeshTriangulation { public Vector3[] vertices; public int[] indices; public int[] areas; }
    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = new Vector3[0]; }
    }
    /// <summary>Stand-in navigation: an open floor; every point samples to itself and every path is straight.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>Stand-in only: the walkable triangles the host lays out.</summary>
        public static Vector3[] Vertices = new Vector3[0];
        public static int[] Indices = new int[0];
        /// <summary>
        /// maxDistance and areaMask are ignored and distance stays 0, so sampling never fails,
        /// unlike Unity, which fails when no mesh lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask) { hit = new NavMeshHit { position = source, hit = true, mask = 1 }; return true; }
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => SamplePosition(source, out hit, maxDistance, filter.areaMask);
        /// <summary>
        /// Vertices and Indices are ignored: the path is always the straight segment, marked
        /// complete, even when the host has laid out triangles.
        /// </summary>
        public static bool CalculatePath(Vector3 source, Vector3 target, int areaMask, NavMeshPath path) { path.corners = new[] { source, target }; path.status = NavMeshPathStatus.PathComplete; return true; }
        public static bool CalculatePath(Vector3 source, Vector3 target, NavMeshQueryFilter filter, NavMeshPath path) => CalculatePath(source, target, filter.areaMask, path);
        /// <summary>
        /// Every triangle's area comes back as 0.
        /// </summary>
        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation { vertices = (Vector3[])Vertices.Clone(), indices = (int[])Indices.Clone(), areas = new int[Indices.Length / 3] };
    }
    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f; public float stoppingDistance { get; set; } public bool isStopped { get; set; } public int agentTypeID { get; set; }
        public bool updateRotation { get; set; } = true; public bool updatePosition { get; set; } = true; public float radius { get; set; } = .5f; public float height { get; set; } = 2;
        /// <summary>
        /// True whenever the agent is enabled and active, wherever it stands.
        /// </summary>
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public Vector3 destination { get; set; }
        public bool hasPath { get; private set; } public bool pathPending => false;
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0;
        /// <summary>
        /// The agent never moves: SetDestination only records the target and sets hasPath, and
        /// remainingDistance is the straight distance to it, unlike Unity, which walks the agent
        /// along its path each frame.
        /// </summary>
        public bool SetDestination(Vector3 target) { destination = target; hasPath = true; return true; }
        public void ResetPath() { hasPath = false; }
        public bool Warp(Vector3 position) { transform.position = position; hasPath = false; return true; }
    }
    public enum NavMeshObstacleShape { Capsule, Box }
    public sealed class NavMeshObstacle : Behaviour { public bool carving { get; set; } public bool carveOnlyStationary { get; set; } public NavMeshObstacleShape shape { get; set; } public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; }
}
