// Stand-in for the Unity engine (UnityEngine core): a plain object and component model with a
// frame loop that the host calls. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661
    public class Object
    {
        private string _name = "";
        internal bool m_destroyed;
        public virtual string name { get => _name; set => _name = value; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction takes effect at once here, with OnDisable and OnDestroy sent during the
        /// call, unlike Unity, which delays destruction until after the current frame's Update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyObject();
            else if (obj is Component component && !component.m_destroyed) component.gameObject.RemoveComponent(component);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Instantiate(go, parent, go.transform.position);
            // Only GameObjects can be cloned in this stub, unlike Unity, which can also
            // instantiate a component (cloning its whole GameObject) or another asset.
            throw new NotSupportedException("Only GameObjects are cloned");
        }

        internal static GameObject Instantiate(GameObject original, Transform parent, Vector3 position)
        {
            GameObject clone = original.Clone(parent);
            clone.name = original.name + "(Clone)";
            clone.transform.position = position;
            clone.Activate();
            return clone;
        }
    }
#pragma warning restore CS0660, CS0661

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// A shallow MemberwiseClone: reference fields of the copy keep pointing at the original's
        /// objects and collections, unlike Unity's Instantiate, which copies serialized data and
        /// remaps references inside the cloned hierarchy to the clones.
        /// </summary>
        internal Component Copy() => (Component)MemberwiseClone();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        // Calls a Unity message (Awake, Start, Update, ...) the way the engine does, by name.
        internal void Send(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            method?.Invoke(this, null);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _active = true;
        public int layer;
        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => !m_destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Attach(transformType);
            foreach (Type type in components.Where(t => t != transformType)) AddComponent(type);
        }

        private Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            if (component is MonoBehaviour behaviour && activeInHierarchy) Wake(behaviour);
            return component;
        }

        public T GetComponent<T>() => _components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();
        internal IEnumerable<Component> Components => _components.ToArray();

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool before = activeInHierarchy;
            _active = value;
            if (before && !activeInHierarchy) Deactivate();
            else if (!before && activeInHierarchy) Activate();
        }

        private static void Wake(MonoBehaviour behaviour)
        {
            if (!behaviour.m_awoken) { behaviour.m_awoken = true; FrameLoop.Behaviours.Add(behaviour); behaviour.Send("Awake"); }
            if (!behaviour.m_destroyed && behaviour.enabled) behaviour.Send("OnEnable");
        }

        // Awake (once) and OnEnable for every behaviour that is now active in the hierarchy.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (var behaviour in Components.OfType<MonoBehaviour>()) Wake(behaviour);
            foreach (Transform child in transform.Children) child.gameObject.Activate();
        }

        private void Deactivate()
        {
            foreach (var behaviour in Components.OfType<MonoBehaviour>()) if (behaviour.enabled) behaviour.Send("OnDisable");
            foreach (Transform child in transform.Children) if (child.gameObject._active) child.gameObject.Deactivate();
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                if (activeInHierarchy && behaviour.enabled) behaviour.Send("OnDisable");
                if (behaviour.m_awoken) behaviour.Send("OnDestroy");
                FrameLoop.Behaviours.Remove(behaviour);
            }
            component.m_destroyed = true;
            _components.Remove(component);
        }

        internal void DestroyObject()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) Deactivate();
            DestroyTree();
            transform.SetParent(null, false);
        }

        private void DestroyTree()
        {
            foreach (Transform child in transform.Children) child.gameObject.DestroyTree();
            foreach (var behaviour in Components.OfType<MonoBehaviour>().Where(b => b.m_awoken)) behaviour.Send("OnDestroy");
            foreach (var component in Components) { component.m_destroyed = true; if (component is MonoBehaviour b) FrameLoop.Behaviours.Remove(b); }
            m_destroyed = true;
        }

        // Clones the object with copies of its components and children, not yet awake.
        internal GameObject Clone(Transform parent)
        {
            var clone = new GameObject(name, transform.GetType()) { layer = layer, _active = _active };
            transform.CopyTo(clone.transform);
            clone.transform.SetParent(parent, false);
            foreach (Component component in Components.Where(c => !(c is Transform)))
            {
                Component copy = component.Copy();
                copy.gameObject = clone;
                if (copy is MonoBehaviour behaviour) behaviour.m_awoken = behaviour.m_started = false;
                clone._components.Add(copy);
            }
            foreach (Transform child in transform.Children) child.gameObject.Clone(clone.transform);
            return clone;
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new();
        /// <summary>
        /// A plain field that is not tied to the parent, so moving a parent leaves its children's
        /// position unchanged, unlike Unity, where position is world space and follows the parent.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = Vector3.one;
        internal IEnumerable<Transform> Children => _children.ToArray();
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public Transform parent => _parent;

        /// <summary>
        /// worldPositionStays is ignored and no position or scale is changed, unlike Unity, which
        /// adjusts the local values to keep the world position when it is true.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current._children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        internal virtual void CopyTo(Transform target) { target.position = position; target.localScale = localScale; }

        // The product of the scales from the root down to this transform.
        internal Vector2 LossyScale => (_parent == null ? Vector2.one : _parent.LossyScale) * new Vector2(localScale.x, localScale.y);
    }

    public class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The engine's player loop, run by the host: each step advances the clock, then runs Start
    // once, Update and LateUpdate on the enabled behaviours of active objects.
    public static class FrameLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new();

        public static void Step(float seconds)
        {
            Time.frameCount++;
            Time.deltaTime = seconds;
            Time.unscaledTime += seconds;
            foreach (string message in new[] { "Start", "Update", "LateUpdate" })
                foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                {
                    if (behaviour.m_destroyed || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                    if (message == "Start") { if (!behaviour.m_started) { behaviour.m_started = true; behaviour.Send("Start"); } }
                    else if (behaviour.m_started) behaviour.Send(message);
                }
        }

        public static void Run(float seconds, float step = 0.1f)
        {
            for (float elapsed = 0f; elapsed < seconds - 0.0001f; elapsed += step) Step(step);
        }

        // Destroys every object and sets the clock back, for a new host.
        public static void Reset()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray()) if (!behaviour.m_destroyed) Object.Destroy(behaviour.gameObject);
            Behaviours.Clear();
            Time.unscaledTime = 0f;
            Time.frameCount = 0;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here with a fixed default, unlike Unity, where Screen.width and Screen.height
        /// are read-only and report the real display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        /// <summary>
        /// Settable here, unlike Unity, where isBatchMode is read-only and is true only when the
        /// player was started in batch mode.
        /// </summary>
        public static bool isBatchMode { get; set; }
    }

    public class Font : Object { }
    public class Camera : Behaviour { }

    public static class Resources
    {
        /// <summary>
        /// Loads nothing: it returns a new, empty object named after the path, unlike Unity, which
        /// returns the engine's built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.x / b.x, a.y / b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        /// <summary>
        /// Uses the approximate equality of ==, unlike Unity, whose Equals compares x and y
        /// exactly.
        /// </summary>
        public override bool Equals(object obj) => obj is Vector2 other && this == other;
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new(1f, 1f, 1f);
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMax => y + height;
        /// <summary>
        /// Both edges are inclusive here, unlike Unity's Rect.Contains, which excludes the xMax and
        /// yMax edges.
        /// </summary>
        public bool Contains(Vector2 point) => point.x >= x && point.x <= x + width && point.y >= y && point.y <= y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        /// <summary>
        /// An empty array throws here through LINQ's Max, unlike Unity, whose Mathf.Max returns 0
        /// for no values.
        /// </summary>
        public static float Max(params float[] values) => values.Max();
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Clamp((value - a) / (b - a), 0f, 1f);
        public static int RoundToInt(float value) => (int)MathF.Round(value);
    }
}
