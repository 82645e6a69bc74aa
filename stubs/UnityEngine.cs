// Stand-in for Unity's UnityEngine (the game engine), not Unity itself: the members the add-on
// calls, and what a host needs to drive it. The GUI here is the renderer: each frame is written
// to the console as plain text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        /// <summary>Destroys at once: a component gets OnDestroy, a GameObject destroys its components.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Unity delays destruction until after the current Update loop; here it happens,
            // OnDestroy included, before Destroy returns.
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var component in go.components.ToList()) Destroy(component);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                GameObject.Invoke(component, "OnDestroy");
            }
        }

        /// <summary>
        /// Empty here; Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and calls its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        /// <summary>Calls the named method, whatever its visibility, on each component that has it.</summary>
        public void SendMessage(string methodName)
        {
            // A component without the method is skipped silently, whereas Unity's SendMessage by
            // default logs an error when nothing receives the message.
            foreach (var component in components.ToList()) Invoke(component, methodName);
        }

        internal static void Invoke(Component component, string methodName)
        {
            var method = component.GetType().GetMethod(methodName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Time
    {
        /// <summary>Seconds since the last frame, set by the host.</summary>
        public static float deltaTime;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x, y;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F2}, {1:F2}, {2:F2}, {3:F2})", r, g, b, a);
    }

    public class Texture { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public static class GUIUtility
    {
        private static int lastControlId;
        public static int GetControlID(FocusType focus) => ++lastControlId;
    }

    public class GUIStyle
    {
        public FontStyle fontStyle;
        public TextAnchor alignment;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontStyle = other.fontStyle;
            alignment = other.alignment;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle box = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();

        /// <summary>Drawn as its width and colour.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend,
            float imageAspect, Color color, float borderWidth, float borderRadius)
        {
            GUILayout.Write(string.Format(CultureInfo.InvariantCulture, "<{0:0.##} {1}>", position.width, color));
        }

        /// <summary>
        /// Empty here; in Unity it lets the user drag the window.
        /// </summary>
        public static void DragWindow() { }
    }

    public class GUILayoutOption { }

    public static class GUILayout
    {
        private static readonly StringBuilder line = new StringBuilder();
        private static readonly List<string> queuedClicks = new List<string>();
        private static int horizontalDepth;

        /// <summary>The host clicks a button: the next frame's Button with this label returns true once.</summary>
        public static void Click(string label) => queuedClicks.Add(label);

        /// <summary>Each element is a line of its own, except inside a horizontal group, which is one line.</summary>
        internal static void Write(string text)
        {
            if (horizontalDepth == 0)
            {
                Console.WriteLine(text);
                return;
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(text);
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Console.WriteLine($"== {text} ==");
            func(id);
            return screenRect;
        }

        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => horizontalDepth++;

        public static void EndHorizontal()
        {
            if (--horizontalDepth > 0 || line.Length == 0) return;
            Console.WriteLine(line);
            line.Clear();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Label(string text, params GUILayoutOption[] options) => Write(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Write(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Write($"[{text}]");
            return queuedClicks.Remove(text);
        }

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float width) => new GUILayoutOption();
        public static GUILayoutOption MinHeight(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0, 0, width, height);
    }
}
