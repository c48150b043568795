// Stand-in for the game engine (UnityEngine): plain objects, components and a frame loop with only
// the members that the plug-in, the host example and the tests call. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        static int lastId;
        readonly int id = ++lastId;
        bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        protected Object() { live.Add(this); }

        public int GetInstanceID() => id;

        /// <summary>
        /// The sort mode is ignored, and results come in creation order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            live.OfType<T>().ToArray();

        /// <summary>Destroys at once; a destroyed object compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            // Unity only marks an object and removes it after the current frame's updates; here
            // the object, its children and its components go at once, and OnDestroy runs before
            // Destroy returns.
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            live.Remove(obj);
            obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }

        internal static List<Object> Live => live;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component and, for a MonoBehaviour, calls its Awake.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake is sent; Unity also sends OnEnable, and Start before the first Update,
            // neither of which this stub ever calls.
            if (component is MonoBehaviour behaviour) behaviour.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        private protected override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var component in components.ToArray()) Destroy(component);
            transform.SetParent(null, true);
        }

        internal void Remove(Component component) => components.Remove(component);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        private protected override void OnDestroyed() { gameObject.Remove(this); }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal void Call(string message)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(this, null); return; }
            }
        }

        private protected override void OnDestroyed() { Call("OnDestroy"); base.OnDestroyed(); }
    }

    public sealed class Transform : Component
    {
        Transform parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            // World position is the parent's plus the local offset; Unity also applies the
            // parent's rotation and scale, which this stub lacks.
            get => parent is null ? localPosition : parent.position + localPosition;
            set => localPosition = parent is null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?.Children.Remove(this);
            parent = newParent;
            parent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range;
        public float intensity;
        public LightShadows shadows;
    }

    public sealed class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = [];
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, Color> colors;
        readonly HashSet<string> keywords;

        /// <summary>A material whose shader has the named colour properties.</summary>
        public Material(params string[] colorProperties)
        {
            colors = colorProperties.ToDictionary(p => p, p => new Color(0, 0, 0));
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string property) => colors.ContainsKey(property);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetColor(string property, Color color) => colors[property] = color;
        public Color GetColor(string property) => colors[property];
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:0.###}, {1:0.###}, {2:0.###}, {3:0.###})", r, g, b, a);
    }

    public static class ColorUtility
    {
        /// <summary>Reads "#RRGGBB"; anything else is false.</summary>
        public static bool TryParseHtmlString(string text, out Color color)
        {
            color = default;
            // Unity also reads #RGB, #RGBA, #RRGGBBAA and colour names such as red; this stub
            // rejects them.
            if (text is null || text.Length != 7 || text[0] != '#' ||
                !int.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb)) return false;
            color = new Color((rgb >> 16) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
            return true;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>What the engine does each frame, and on unloading the scene.</summary>
    public static class Engine
    {
        /// <summary>Advances Time and calls Update on every live MonoBehaviour.</summary>
        public static void RunFrame(float seconds = 1 / 60f)
        {
            Time.unscaledTime += seconds;
            Time.frameCount++;
            foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (behaviour != null) behaviour.Call("Update");
        }

        /// <summary>Destroys every live object, as unloading the scene does.</summary>
        public static void UnloadScene()
        {
            foreach (var obj in Object.Live.ToArray()) Object.Destroy(obj);
        }
    }
}
