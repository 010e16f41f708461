// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): the members that the plugin and
// the example host call, each doing its plain work. Nothing is rendered: GUI records each element of a frame
// for the host to print, and the host advances Time and feeds Input one frame at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private static int nextId;
        private int id = ++nextId;
        private bool destroyed;

        public Object() { live.Add(this); }

        public string name { get; set; } = "";
        public int GetInstanceID() => id;
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy.id = ++nextId;
            live.Add(copy);
            return copy;
        }

        /// <summary>
        /// Destroys at once, so the object tests false and its behaviours get OnDisable
        /// immediately; Unity defers the destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            value.destroyed = true;
            live.Remove(value);
            value.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }
        public static T FindObjectOfType<T>() where T : Object => live.OfType<T>().FirstOrDefault();
        internal static T[] Live<T>() where T : Object => live.OfType<T>().ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public SceneManagement.Scene scene { get; } = SceneManagement.SceneManager.GetActiveScene();

        /// <summary>
        /// Runs the new component's Awake, then its OnEnable, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            // Awake and OnEnable run here, but nothing in this stub ever calls Start, which Unity
            // calls before a component's first Update.
            var component = new T { gameObject = this };
            components.Add(component);
            Send(component, "Awake");
            if (component is Behaviour behaviour && behaviour.enabled) Send(component, "OnEnable");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Calls the named method, public or not, on each component; a disabled behaviour is passed over.
        /// </summary>
        public void SendMessage(string methodName, object value = null)
        {
            // A message that no component handles is dropped silently here; with its default
            // option, Unity logs an error for a message that has no receiver.
            foreach (var component in components.ToArray())
                if (component && !(component is Behaviour behaviour && !behaviour.enabled)) Send(component, methodName, value);
        }

        internal static void Send(object target, string methodName, object value = null)
        {
            var args = value == null ? Array.Empty<object>() : new[] { value };
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length);
                if (method == null) continue;
                try { method.Invoke(target, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }

        private protected override void OnDestroyed()
        {
            // Only the object's own components are destroyed. Children parented through Transform
            // stay alive, unlike Unity, which destroys the whole hierarchy.
            foreach (var component in components) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public bool CompareTag(string tag) => gameObject.tag == tag;
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Transform parent;

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.parent) if (t == ancestor) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;

        /// <summary>
        /// Switching it calls the behaviour's OnEnable or OnDisable.
        /// </summary>
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; GameObject.Send(this, value ? "OnEnable" : "OnDisable"); }
        }

        public bool isActiveAndEnabled => on && this && gameObject;
        private protected override void OnDestroyed() { if (on) GameObject.Send(this, "OnDisable"); }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Collider : Component
    {
        public bool enabled = true;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        /// <summary>
        /// The host's step to the next frame, seconds of real time later.
        /// </summary>
        public static void Advance(float seconds)
        {
            frameCount++;
            unscaledTime += seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
        }
    }

    public enum KeyCode { None, Space, Escape, B, R, Alpha1, Alpha2, Alpha3, Keypad1, Keypad2, Keypad3, F6, F7, Mouse0, Mouse1 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

        /// <summary>
        /// Screen pixels from the top left, as GUI reads them.
        /// </summary>
        public static Vector2 mousePosition { get; private set; }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);

        /// <summary>
        /// The host's input: a key goes down and is held for this frame, released at EndFrame.
        /// </summary>
        public static void Press(KeyCode key) { down.Add(key); held.Add(key); }
        public static void Click(Vector2 position) { mousePosition = position; Press(KeyCode.Mouse0); }
        public static void EndFrame() { down.Clear(); up.Clear(); up.UnionWith(held); held.Clear(); }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    /// <summary>
    /// A transform matrix; its last row is always 0 0 0 1.
    /// </summary>
    public readonly struct Matrix4x4
    {
        private readonly float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23;

        private Matrix4x4(float[] m)
        {
            m00 = m[0]; m01 = m[1]; m02 = m[2]; m03 = m[3]; m10 = m[4]; m11 = m[5];
            m12 = m[6]; m13 = m[7]; m20 = m[8]; m21 = m[9]; m22 = m[10]; m23 = m[11];
        }

        public static Matrix4x4 identity => TRS(default, Quaternion.identity, Vector3.one);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Matrix4x4(new[]
            {
                (1 - 2 * (y * y + z * z)) * s.x, 2 * (x * y - z * w) * s.y, 2 * (x * z + y * w) * s.z, pos.x,
                2 * (x * y + z * w) * s.x, (1 - 2 * (x * x + z * z)) * s.y, 2 * (y * z - x * w) * s.z, pos.y,
                2 * (x * z - y * w) * s.x, 2 * (y * z + x * w) * s.y, (1 - 2 * (x * x + y * y)) * s.z, pos.z,
            });
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 position => new Vector2(x, y);
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        public override string ToString() => $"{x:0},{y:0} {width:0}x{height:0}";
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    /// <summary>
    /// Immediate-mode GUI: draws nothing, but records each element of the frame with its rect in screen
    /// pixels (through matrix and any group or scroll view) for the host to print.
    /// </summary>
    public static class GUI
    {
        public readonly record struct Element(string Kind, Rect Rect, string Text, bool Enabled, string Font);

        private static readonly Stack<Vector2> origins = new Stack<Vector2>();
        public static readonly List<Element> Drawn = new List<Element>();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin { name = "GameSkin", font = new Font("Arial") };
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        /// <summary>
        /// The host clears the record before each frame's OnGUI.
        /// </summary>
        public static void BeginFrame() { Drawn.Clear(); origins.Clear(); }

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", position, content.text, style);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, style);
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", position, "", null);

        /// <summary>
        /// True when GUI is enabled and the left mouse button went down this frame inside the button.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            // Reacts on the frame the mouse button goes down, with no hover or hot-control
            // tracking; Unity's GUI.Button returns true when the mouse is released over the
            // button.
            var clicked = enabled && Input.GetKeyDown(KeyCode.Mouse0);
            return Record("Button", position, text, style).Contains(Input.mousePosition) && clicked;
        }

        public static void BeginGroup(Rect position) { origins.Push(Origin + position.position); }
        public static void EndGroup() { origins.Pop(); }

        /// <summary>
        /// Only shifts the origin: nothing is clipped, viewRect is ignored and the scroll position
        /// comes back unchanged. Unity's scroll view clips its contents and can return a new
        /// position.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            origins.Push(Origin + position.position - scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView() { origins.Pop(); }

        private static Vector2 Origin => origins.Count == 0 ? Vector2.zero : origins.Peek();

        private static Rect Record(string kind, Rect position, string text, GUIStyle style)
        {
            var min = matrix.MultiplyPoint3x4(new Vector3(Origin.x + position.x, Origin.y + position.y, 0f));
            var max = matrix.MultiplyPoint3x4(new Vector3(Origin.x + position.xMax, Origin.y + position.yMax, 0f));
            var rect = new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
            var font = style != null && style.font ? style.font : skin.font;
            Drawn.Add(new Element(kind, rect, text, enabled, font ? font.name : ""));
            return rect;
        }
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public GUIContent(string text) { this.text = text; }
        public string text { get; }
    }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Clamp }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public string name = "";
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText, stretchHeight;
        public float fixedWidth, fixedHeight;
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset(), overflow = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }

        /// <summary>
        /// A deep copy: the states and offsets are copied too, so the new style never changes the other.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            foreach (var field in typeof(GUIStyle).GetFields())
            {
                var value = field.GetValue(other);
                field.SetValue(this, value is GUIStyleState s ? new GUIStyleState { background = s.background, textColor = s.textColor }
                    : value is RectOffset o ? new RectOffset(o.left, o.right, o.top, o.bottom) : value);
            }
        }

        /// <summary>
        /// Estimated from the font size: a character is 0.6 of it wide and a line 1.2 of it high.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            var size = fontSize > 0 ? fontSize : 13f;
            var perLine = Math.Max(1, (int)((width - padding.left - padding.right) / (size * .6f)));
            var lines = content.text.Split('\n').Sum(line => wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1);
            return lines * size * 1.2f + padding.top + padding.bottom;
        }
    }

    public sealed class GUISkin : Object
    {
        public Font font;
        public GUIStyle label = new GUIStyle(), scrollView = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton = new GUIStyle(), verticalScrollbarDownButton = new GUIStyle();
        public GUIStyle horizontalScrollbar = new GUIStyle(), horizontalScrollbarThumb = new GUIStyle();
        public GUIStyle horizontalScrollbarLeftButton = new GUIStyle(), horizontalScrollbarRightButton = new GUIStyle();
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = White();

        private static Texture2D White()
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "whiteTexture" };
            texture.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
            texture.Apply(false, true);
            return texture;
        }

        public void SetPixels(Color[] colors)
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs " + pixels.Length + " colours.");
            colors.CopyTo(pixels, 0);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { readable &= !makeNoLongerReadable; }
    }

    /// <summary>
    /// A font file read with SixLabors.Fonts; with no such file it has no characters.
    /// </summary>
    public sealed class Font : Object
    {
        private readonly SixLabors.Fonts.Font face;

        /// <summary>
        /// Reads the font file at the path and names the font after it; Unity's Font(string)
        /// constructor only creates an empty font with that name.
        /// </summary>
        public Font(string path)
        {
            name = Path.GetFileNameWithoutExtension(path);
            if (File.Exists(path)) face = new FontCollection().Add(path).CreateFont(12f);
        }

        // A character that the file lacks comes back as glyph 0, the fallback glyph.
        public bool HasCharacter(char c) => face != null && face.TryGetGlyphs(new CodePoint(c), out var glyphs) && glyphs[0].GlyphMetrics.GlyphId != 0;
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly record struct Scene(string name, int handle);

    public static class SceneManager
    {
        private static Scene active = new Scene("", 0);

        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;

        /// <summary>
        /// Unloads the active scene and makes the named one active, raising both events.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // Switches the active scene and raises both events at once, inside the call. Unity's
            // LoadScene finishes in the next frame and also raises sceneLoaded, which this stub
            // lacks.
            var previous = active;
            active = new Scene(sceneName, previous.handle + 1);
            sceneUnloaded?.Invoke(previous);
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}
