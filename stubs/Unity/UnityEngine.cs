// Stand-in for the Unity engine: objects, components and their hierarchy, behaviours with Awake, Update and
// coroutines, time, and the value types UITweaks uses. Frame.Step plays one frame, as the engine's loop would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static void Destroy(Object obj) => MonoBehaviour.Live.Remove(obj as MonoBehaviour);
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        private readonly List<Component> components = new();
        private bool active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = Attach(new RectTransform());
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => active = value;

        /// <summary>Adds the component and, like the engine, runs its Awake at once.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            // Unity runs Awake here only when the object is active in the hierarchy. This stub
            // always runs it, and it never calls OnEnable or Start.
            T component = Attach(new T());
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.Live.Add(behaviour);
                behaviour.Call("Awake");
            }
            return component;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() =>
            GetComponent<T>() is { } own ? own : transform.parent != null ? transform.parent.GetComponentInParent<T>() : default;

        /// <summary>
        /// Unity skips inactive objects by default, but this stub also returns the components of
        /// inactive children.
        /// </summary>
        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Unity's Find also accepts a slash-separated path, but this stub matches only a direct
        /// child's name.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;

        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> stack = new();

        internal Coroutine(IEnumerator routine) => stack.Push(routine);

        internal bool Done => stack.Count == 0;

        /// <summary>Runs to the next yield: a yielded IEnumerator runs at once as a sub-coroutine, anything else waits a frame.</summary>
        internal void Advance()
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                }
                else if (top.Current is IEnumerator inner)
                {
                    stack.Push(inner);
                }
                else
                {
                    return;
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new();
        internal static readonly List<Coroutine> Running = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutine.Advance();
            if (!coroutine.Done)
            {
                Running.Add(coroutine);
            }
            return coroutine;
        }

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, null);
    }

    /// <summary>The engine's loop, one frame at a time: Update on every live, active behaviour, then the waiting coroutines.</summary>
    public static class Frame
    {
        public static void Step()
        {
            Time.frameCount++;
            foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToList())
            {
                if (behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.Call("Update");
                }
            }
            // Unity stops a behaviour's coroutines when its object is deactivated or destroyed.
            // This stub advances every waiting coroutine regardless.
            foreach (Coroutine coroutine in MonoBehaviour.Running.ToList())
            {
                coroutine.Advance();
            }
            MonoBehaviour.Running.RemoveAll(c => c.Done);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Unity's unscaledTime holds still for the whole frame, but here it reads the running
        /// clock on each call.
        /// </summary>
        public static float unscaledTime => realtimeSinceStartup;
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);
        public static Color grey => new(0.5f, 0.5f, 0.5f);
        public static Color clear => new(0f, 0f, 0f, 0f);
    }

    public static class ColorUtility
    {
        /// <summary>Parses #RGB, #RGBA, #RRGGBB and #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            string hex = htmlString != null && htmlString.StartsWith('#') ? htmlString[1..] : "";
            if (hex.Length is not (3 or 4 or 6 or 8) || !hex.All(Uri.IsHexDigit))
            {
                return false;
            }
            if (hex.Length <= 4)
            {
                hex = string.Concat(hex.Select(c => $"{c}{c}"));
            }
            if (hex.Length == 6)
            {
                hex += "FF";
            }
            float Channel(int i) => Convert.ToByte(hex.Substring(i * 2, 2), 16) / 255f;
            color = new Color(Channel(0), Channel(1), Channel(2), Channel(3));
            return true;
        }
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 up => new(0f, 1f);
        public static Vector2 down => new(0f, -1f);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    }

    public record struct Rect(float x, float y, float width, float height);

    public class Texture : Object { }

    public class Texture2D(int width, int height) : Texture
    {
        public int width = width;
        public int height = height;
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }
}
