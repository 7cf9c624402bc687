// Stand-in for Unity (UnityEngine), which can't be had here: only what the mod calls, plus a frame stepper
// and read-backs for the host. Nothing is rendered.
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> s_live = new List<Object>();
        private bool m_destroyed;

        protected Object()
        {
            s_live.Add(this);
        }

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        // Destroyed at once, not at the end of the frame as in Unity.
        public static void Destroy(Object obj)
        {
            if (isNull(obj)) return;
            obj.m_destroyed = true;
            s_live.Remove(obj);
            obj.onDestroy();
        }

        private protected virtual void onDestroy() { }

        // The stand-in has no scenes to unload.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => s_live.OfType<T>().ToArray();

        // Unity's null: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => isNull(a) ? isNull(b) : !isNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Unlike Unity, where a destroyed object's Equals(null) is true, this is plain reference
        /// equality, so only the == and != operators treat destroyed objects as null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        private static bool isNull(Object obj) => obj is null || obj.m_destroyed;
    }

    public enum HideFlags { None, HideAndDontSave }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            return component;
        }

        /// <summary>
        /// The stub has no inactive objects, so includeInactive changes nothing; in Unity, false
        /// skips components on inactive children.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        private protected override void onDestroy()
        {
            foreach (Transform child in transform.m_children) Destroy(child.gameObject);
            foreach (Component component in m_components) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        public int childCount => m_children.Count;

        public Transform GetChild(int index) => m_children[index];

        /// <summary>
        /// Unlike Unity, the child stays in its old parent's list too, and a null parent throws
        /// rather than moving the transform to the root.
        /// </summary>
        public void SetParent(Transform parent) => parent.m_children.Add(this);
    }

    public class MonoBehaviour : Component { }

    public sealed class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    // Play leaves a count the host can read, instead of a sound.
    public sealed class AudioSource : Component
    {
        public int PlayCount { get; private set; }

        public void Play() => PlayCount++;
    }

    public sealed class Shader : Object
    {
        private static readonly string[] s_builtIn = { "Hidden/Internal-Colored", "Sprites/Default", "Unlit/Color" };

        /// <summary>
        /// Each call makes a new Shader, whereas Unity returns the same loaded shader for a name.
        /// </summary>
        public static Shader Find(string name) => s_builtIn.Contains(name) ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        // Every stand-in shader has a _Color property; the rest are added as they are set.
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object> { ["_Color"] = new Color(1f, 1f, 1f, 1f) };

        // Nothing is drawn, so the shader is not kept.
        public Material(Shader shader) { }

        public int renderQueue { get; set; }

        public Color color
        {
            get => (Color)m_properties["_Color"];
            set => m_properties["_Color"] = value;
        }

        public bool HasProperty(string name) => m_properties.ContainsKey(name);

        public void SetColor(string name, Color value) => m_properties[name] = value;

        public void SetInt(string name, int value) => m_properties[name] = value;

        public void SetOverrideTag(string tag, string value) => m_properties["tag " + tag] = value;

        public void EnableKeyword(string keyword) => m_properties["keyword " + keyword] = true;
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);

        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Screen
    {
        /// <summary>
        /// Unlike Unity, where height is read-only and reports the real screen, the host sets it
        /// here.
        /// </summary>
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }

        public static float unscaledTime { get; internal set; }
    }

    // Unity's player loop for the host: one frame advances the clock, runs the host's own per-frame work
    // (the game's active tool), then calls each live behaviour's Update.
    public static class PlayerLoop
    {
        public static void RunFrame(float seconds, Action beforeBehaviours = null)
        {
            Time.frameCount++;
            Time.unscaledTime += seconds;
            beforeBehaviours?.Invoke();
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour == null) continue;
                behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            }
        }
    }
}
