// Stand-in of the engine's object model (UnityEngine): objects, game objects, components,
// transforms, canvases, cameras, time, screen and input, as plain C# with no renderer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum CursorLockMode { None, Locked, Confined }
    public enum KeyCode { None = 0, F12 = 293 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _ids;
        private readonly int _id = ++_ids;
        internal bool Destroyed;
        private string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        /// <summary>
        /// Destruction happens at once here, components and children included; the engine defers it
        /// to the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.Destroyed) return;
            o.Destroyed = true;
            Live.Remove(o);
            if (o is GameObject go)
            {
                foreach (var c in go.Components.ToArray()) Destroy(c);
                foreach (var ch in go.transform.Children.ToArray()) Destroy(ch.gameObject);
                go.transform.SetParent(null);
            }
            else if (o is Component c) c.gameObject?.Components.Remove(c);
        }

        public static Object[] FindObjectsOfType(Type t) =>
            Live.Where(o => t.IsInstanceOfType(o) && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;
        public override string ToString() => name;
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            transform = (Transform)AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; the engine also calls OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        // Adding a behaviour runs its Awake, as the engine does.
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            Components.Add(c);
            // Awake runs here even on an inactive game object; the engine waits until the object
            // is active and then also calls OnEnable.
            if (c is MonoBehaviour mb) mb.SendMessage("Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type t) => Components.FirstOrDefault(t.IsInstanceOfType);
        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;
        /// <summary>
        /// Inactive game objects are searched too; the engine's method skips them unless told to
        /// include inactive ones.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c) return c;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), System.Reflection.MethodInfo> _messages =
            new Dictionary<(Type, string), System.Reflection.MethodInfo>();

        // Calls the behaviour's own method of that name, if it has one (Awake, Update, OnGUI...).
        internal void SendMessage(string method)
        {
            var key = (GetType(), method);
            if (!_messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = m;
            }
            m?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value); }
        /// <summary>
        /// With worldPositionStays only the position is kept; the engine also adjusts local
        /// rotation and scale so the world ones stay.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public int GetSiblingIndex() => _parent != null ? _parent.Children.IndexOf(this) : 0;
        public void SetSiblingIndex(int i)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(i, _parent.Children.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        // The parent's rotation is left out: the plug-ins only place flat UI and read world points.
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent == null) { localPosition = value; return; }
                Vector3 s = _parent.lossyScale, d = value - _parent.position;
                localPosition = new Vector3(s.x != 0 ? d.x / s.x : 0, s.y != 0 ? d.y / s.y : 0, s.z != 0 ? d.z / s.z : 0);
            }
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
    }

    // A UI rectangle: sizeDelta around the pivot at the transform's position, in world units.
    public class RectTransform : Transform
    {
        /// <summary>
        /// sizeDelta is the whole size here, and anchors and offsets are stored but change neither
        /// size nor corners; in the engine the size is sizeDelta plus the anchors' span of the
        /// parent.
        /// </summary>
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        // Bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] c)
        {
            Vector3 s = lossyScale, p = position;
            float x0 = -pivot.x * sizeDelta.x * s.x, x1 = (1f - pivot.x) * sizeDelta.x * s.x;
            float y0 = -pivot.y * sizeDelta.y * s.y, y1 = (1f - pivot.y) * sizeDelta.y * s.y;
            c[0] = p + new Vector3(x0, y0, 0); c[1] = p + new Vector3(x0, y1, 0);
            c[2] = p + new Vector3(x1, y1, 0); c[3] = p + new Vector3(x1, y0, 0);
        }
    }

    public class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        internal static void Render() => willRenderCanvases?.Invoke();

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
    }

    // A pinhole camera looking along its transform's forward.
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// The first enabled camera on an active object, whatever its tag; the engine's Camera.main
        /// looks for the one tagged MainCamera.
        /// </summary>
        public static Camera main =>
            Object.Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 d = p - transform.position;
            float z = Vector3.Dot(d, transform.forward);
            float f = Screen.height / 2f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            float k = Math.Abs(z) > 1e-4f ? f / z : 0f;
            return new Vector3(Screen.width / 2f + Vector3.Dot(d, transform.right) * k,
                               Screen.height / 2f + Vector3.Dot(d, transform.up) * k, z);
        }
    }

    public static class RectTransformUtility
    {
        // An overlay canvas (no camera) uses world units as screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 p) =>
            cam == null ? new Vector2(p.x, p.y) : (Vector2)cam.WorldToScreenPoint(p);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Application
    {
        private static string _data;
        // The host may point it elsewhere before loading the plug-ins.
        public static string persistentDataPath
        {
            get { if (_data == null) { _data = Path.Combine(Path.GetTempPath(), "unity-data"); Directory.CreateDirectory(_data); } return _data; }
            // The engine's persistentDataPath is read-only; this setter also creates the folder.
            set { _data = value; Directory.CreateDirectory(value); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here; in the engine width and height are read-only and change through
        /// Screen.SetResolution.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; }
        /// <summary>
        /// The engine starts with CursorLockMode.None; this stub starts Locked.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    public static class Input
    {
        // The host presses keys for the next frame (Pressed) or holds them (Held).
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKey(KeyCode k) => Down.Contains(k) || Held.Contains(k);
    }
}
