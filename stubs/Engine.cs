// Stand-in for the game engine (namespace UnityEngine): only the members that CoopBot, its start and its
// tests call, with plain bodies. Nothing here is the engine's own code. EngineLoop is the host's side: one
// frame advances the time and calls Update, LateUpdate, then OnGUI on the live behaviours, with the keys
// that the host says are down; GUI.Drawn keeps the text drawn in that frame.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? new Vector2(x / m, y / m) : zero; } }

        public static float Distance(Vector2 a, Vector2 b) { return (a - b).magnitude; }
        public static float Dot(Vector2 a, Vector2 b) { return a.x * b.x + a.y * b.y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator -(Vector2 a) { return new Vector2(-a.x, -a.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public override string ToString() { return "(" + x.ToString("0.0") + ", " + y.ToString("0.0") + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
    }

    /// <summary>A turn about the z axis alone: all that a 2-D game asks of it.</summary>
    public struct Quaternion
    {
        private float m_degrees;

        /// <summary>
        /// Only z is kept and x and y are dropped, unlike Unity, which turns about all three axes.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) { return new Quaternion { m_degrees = z }; }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            double r = q.m_degrees * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
            return new Vector3((float)(v.x * c - v.y * s), (float)(v.x * s + v.y * c), v.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static bool operator ==(Color x, Color y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public override bool Equals(object o) { return o is Color && this == (Color)o; }
        public override int GetHashCode() { return HashCode.Combine(r, g, b, a); }
        public override string ToString() { return "RGBA(" + r.ToString("0.00") + ", " + g.ToString("0.00") + ", " + b.ToString("0.00") + ", " + a.ToString("0.00") + ")"; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) { return new Rect(xmin, ymin, xmax - xmin, ymax - ymin); }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return Math.Clamp(v, min, max); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    /// <summary>A seeded generator, so that a run repeats.</summary>
    public static class Random
    {
        /// <summary>
        /// A fixed seed of 1, so every run draws the same numbers, unlike Unity, which seeds its
        /// generator differently at each launch.
        /// </summary>
        private static readonly System.Random s_random = new System.Random(1);

        public static float value { get { return (float)s_random.NextDouble(); } }
        public static float Range(float min, float max) { return min + value * (max - min); }
    }

    public enum KeyCode { H, LeftShift, RightShift, UpArrow, DownArrow, Return, Escape }

    /// <summary>The keys that the host holds down for this frame.</summary>
    public static class Input
    {
        internal static HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) { return s_down.Contains(key); }
        /// <summary>
        /// True on every frame the key is held, unlike Unity, where GetKeyDown is true only on the
        /// frame the key goes down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
    }

    /// <summary>Hands on to System.Text.Json, public fields included.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// System.Text.Json also writes public properties, unlike Unity's JsonUtility, which writes
        /// only serializable fields.
        /// </summary>
        public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), s_options); }
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, s_options); }
    }

    /// <summary>A destroyed object equals null, as the engine's objects do.</summary>
    public class Object
    {
        private bool m_destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() { return RuntimeHelpers.GetHashCode(this); }

        /// <summary>
        /// The object is destroyed at once, unlike Unity, which destroys it at the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj != null)
            {
                obj.OnDestroyed();
            }
        }

        internal virtual void OnDestroyed() { m_destroyed = true; }

        /// <summary>The object outlives a new scene.</summary>
        public static void DontDestroyOnLoad(Object obj) { ((GameObject)obj).m_keep = true; }

        /// <summary>A live copy of a prefab, placed in the scene.</summary>
        public static GameObject Instantiate(GameObject original) { return original.Copy(); }

        /// <summary>The components of that type on the live objects of the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_scene.ToArray())
            {
                if (go.activeSelf)
                {
                    found.AddRange(go.GetComponentsInChildren<T>(false));
                }
            }
            return found.ToArray();
        }

        private static bool IsNull(Object o) { return (object)o == null || o.m_destroyed; }
        public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return RuntimeHelpers.GetHashCode(this); }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        private readonly List<Component> m_components = new List<Component>();
        internal bool m_keep;
        public readonly Transform transform = new Transform();

        public GameObject(string name)
        {
            this.name = name;
            s_scene.Add(this);
        }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            m_components.Add(c);
            EngineLoop.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>No object has children here: the object's own components.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// The copy is always active and its components get no Awake, unlike Unity's Instantiate,
        /// which keeps the original's active state and wakes the components of an active copy.
        /// </summary>
        internal GameObject Copy()
        {
            GameObject go = new GameObject(name);
            go.transform.position = transform.position;
            foreach (Component c in m_components)
            {
                Component copy = c.Copy();
                copy.gameObject = go;
                go.m_components.Add(copy);
            }
            return go;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            s_scene.Remove(this);
            m_components.ForEach(Destroy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        /// <summary>A copy for Instantiate: the fields are copied, and the types that hold lists copy them.</summary>
        internal virtual Component Copy() { return (Component)MemberwiseClone(); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        public bool isActiveAndEnabled { get { return this != null && enabled && gameObject.activeSelf; } }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Shader : Object
    {
        public Shader(string name) { this.name = name; }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        private readonly Color[] m_pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) { m_pixels[y * width + x] = c; }
        public void Apply() { }
    }

    /// <summary>A material is its shader and the named properties set on it.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();
        public Shader shader;
        public Texture mainTexture;

        public Material(Shader shader) { this.shader = shader; }

        public bool HasProperty(string property) { return m_properties.ContainsKey(property); }
        public float GetFloat(string property) { return m_properties.TryGetValue(property, out object v) ? (float)v : 0f; }
        public void SetFloat(string property, float value) { m_properties[property] = value; }
        public Color GetColor(string property) { return m_properties.TryGetValue(property, out object v) ? (Color)v : new Color(0f, 0f, 0f, 0f); }
        public void SetColor(string property, Color value) { m_properties[property] = value; }
        public void EnableKeyword(string keyword) { }
    }

    public class Renderer : Component
    {
        private Material m_material;

        public Material material { get { return m_material ?? (m_material = new Material(null)); } }
    }

    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontStyle = other.fontStyle; normal.textColor = other.normal.textColor; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>Drawing is not rendered; the labels of the frame are kept, for the host to print.</summary>
    public static class GUI
    {
        public static readonly List<string> Drawn = new List<string>();
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();

        public static void Label(Rect position, string text) { Drawn.Add(text); }
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add(text); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }

    /// <summary>The host's side of the engine: a new scene, and one frame.</summary>
    public static class EngineLoop
    {
        public const float FrameTime = 0.1f;

        /// <summary>Destroys every object but those kept by DontDestroyOnLoad.</summary>
        public static void NewScene()
        {
            foreach (GameObject go in GameObject.s_scene.ToArray())
            {
                if (!go.m_keep)
                {
                    Object.Destroy(go);
                }
            }
        }

        public static void Frame(params KeyCode[] keys)
        {
            Input.s_down = new HashSet<KeyCode>(keys);
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Time.realtimeSinceStartup += FrameTime;
            SendAll("Update");
            SendAll("LateUpdate");
            GUI.Drawn.Clear();
            SendAll("OnGUI");
        }

        private static void SendAll(string message)
        {
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (b.isActiveAndEnabled)
                {
                    Send(b, message);
                }
            }
        }

        /// <summary>Calls the behaviour's method of that name, whatever its access, as the engine does.</summary>
        internal static void Send(Component c, string message)
        {
            MethodInfo m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (m != null)
            {
                m.Invoke(c, null);
            }
        }
    }
}
