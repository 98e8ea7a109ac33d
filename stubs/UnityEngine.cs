// Stand-in for Unity's engine (UnityEngine): a plain object model that lets the library run outside
// Unity. It draws nothing and loads no scenes; the clock and the display are set by the caller.
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS0660, CS0661 // == compares like Unity's, Equals stays reference equality
namespace UnityEngine
{
    public class Object
    {
        // Every live object, in the order it was made, for Resources.FindObjectsOfTypeAll.
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;

        public string name { get; set; }

        public Object() { Live.Add(this); }

        /// <summary>Like Unity's: a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a._destroyed, bNull = (object)b == null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroys at once (Unity defers to the end of the frame); a GameObject takes its parts with it.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj._destroyed = true;
            Live.Remove(obj);
            obj.OnDestroyed();
        }
        internal virtual void OnDestroyed() { }

        // The stand-in loads no scenes, so every object outlives them already.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name, params System.Type[] components)
        {
            this.name = name;
            foreach (var type in components) AddComponent(type);
            if (GetComponent<Transform>() == null) AddComponent(typeof(Transform));
        }

        /// <summary>Its RectTransform when it has one, else a plain Transform.</summary>
        public Transform transform => GetComponent<Transform>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        private Component AddComponent(System.Type type)
        {
            var c = (Component)System.Activator.CreateInstance(type);
            c.gameObject = this;
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in _components)
                if (c is T found && c != null) return found;
            return null;
        }

        public void SetActive(bool value) { activeSelf = value; }

        internal override void OnDestroyed()
        {
            var t = transform;
            if (t != null) foreach (var child in t.Children.ToArray()) Destroy(child.gameObject);
            foreach (var c in _components) Destroy(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }

        // Positions are not kept, so worldPositionStays changes nothing here.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.Children.Remove(this);
            this.parent = parent;
            parent?.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Material : Object { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x}, {y})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b) =>
            System.Math.Abs(a - b) <= 1e-6f * System.Math.Max(1f, System.Math.Max(System.Math.Abs(a), System.Math.Abs(b)));
        public static int Max(int a, int b) => System.Math.Max(a, b);
        public static int RoundToInt(float f) => (int)System.Math.Round(f);
    }

    public static class Debug
    {
        public static void LogWarning(object message) { System.Console.WriteLine(message); }
    }

    /// <summary>The stand-in's clock in seconds; the caller moves it on as the engine's frames would.</summary>
    public static class Time
    {
        public static float time { get; set; }
    }

    /// <summary>The stand-in's display, 1920 x 1080 until set.</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
