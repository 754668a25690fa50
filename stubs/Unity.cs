// Stand-in for the Unity engine as the game's IL2CPP build exposes it (UnityEngine, UnityEngine.UI,
// UnityEngine.InputSystem, TMPro, Il2CppInterop.Runtime, Il2CppSystem): the frame clock and keys
// that the host advances and presses, and HUD objects that hold their values.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;

namespace Il2CppInterop.Runtime
{
    /// <summary>A wrapped native object; Pointer tells one object from another.</summary>
    public class Il2CppObjectBase
    {
        private static long _lastPointer;
        public IntPtr Pointer { get; } = new IntPtr(++_lastPointer);
    }
}

namespace Il2CppSystem
{
    /// <summary>
    /// Holds no value here, whereas Il2CppSystem's Nullable_Unboxed carries a value and a has-value
    /// flag.
    /// </summary>
    public struct Nullable_Unboxed<T> where T : struct { }
}

namespace UnityEngine
{
    public static class Application
    {
        public static string productName { get; set; } = "";
    }

    /// <summary>The frame clock; the host calls Advance once a frame.</summary>
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }

        public static void Advance(float seconds)
        {
            frameCount++;
            time += seconds;
            unscaledTime += seconds;
        }
    }

    /// <summary>The keys the host holds; a key pressed or let go between frames counts in the next one.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new();
        private static readonly Dictionary<KeyCode, int> DownFrame = new(), UpFrame = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => DownFrame.TryGetValue(key, out var f) && f == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => UpFrame.TryGetValue(key, out var f) && f == Time.frameCount;

        public static void Press(KeyCode key) { if (Held.Add(key)) DownFrame[key] = Time.frameCount + 1; }
        public static void Release(KeyCode key) { if (Held.Remove(key)) UpFrame[key] = Time.frameCount + 1; }
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter, KeypadPlus, KeypadMinus, KeypadMultiply, KeypadDivide, KeypadPeriod, KeypadEquals,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        Return, BackQuote, Space, Tab, Backspace, Escape, Insert, Delete, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow, Minus, Equals, LeftBracket, RightBracket,
        Semicolon, Quote, Comma, Period, Slash, Backslash, CapsLock, ScrollLock, Numlock, Pause, Print,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, AltGr,
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public record struct Vector4(float x, float y, float z, float w)
    {
        public static Vector4 zero => default;
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00}, {w:0.00})");
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float xMax => x + width;
        public Vector2 center => new(x + width / 2f, y + height / 2f);
    }

    public struct Bounds
    {
        public Vector3 min, max;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) =>
            $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";
        private static int Byte(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }

    public class Object : Il2CppObjectBase
    {
        public string name { get; set; } = "";
    }

    public class GameObject : Object
    {
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; } = new();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>A box at a position on the canvas; its points are local to that position.</summary>
    public class RectTransform : Component
    {
        public Rect rect { get; set; }
        public Vector3 position { get; set; }
        /// <summary>
        /// Only the position is added or taken away; Unity's RectTransform also applies rotation
        /// and scale from its whole parent chain.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => new(p.x + position.x, p.y + position.y, p.z + position.z);
        public Vector3 InverseTransformPoint(Vector3 p) => new(p.x - position.x, p.y - position.y, p.z - position.z);
    }

    public class Sprite : Object { }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        public RectTransform rectTransform { get; } = new();
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Button }

    /// <summary>An input action bound to one control path.</summary>
    public class InputAction : IDisposable
    {
        /// <summary>
        /// Only the binding path is kept and the other arguments are ignored; Unity's InputAction
        /// keeps them and lists its bindings in a bindings collection rather than one binding
        /// string.
        /// </summary>
        public InputAction(string name, InputActionType type, string binding, string interactions,
            string processors, string expectedControlType)
            => this.binding = binding;

        public string binding { get; }
        public void Dispose() { }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center, Right }

    /// <summary>
    /// A text box. Layout is plain arithmetic: each visible character (rich text tags left out) is
    /// half the font size wide, laid in the box less its margins by the alignment.
    /// </summary>
    public class TextMeshProUGUI : Behaviour
    {
        private const float CharWidth = 0.5f;

        public string text { get; set; } = "";
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Center;
        public Vector4 margin { get; set; }
        public float fontSize { get; set; } = 24f;
        public Color color { get; set; } = new(1f, 1f, 1f);
        public RectTransform rectTransform { get; } = new();
        public Bounds textBounds { get; private set; }

        public Vector2 GetPreferredValues(string value) =>
            new(Width(value) + margin.x + margin.z, fontSize);

        /// <summary>
        /// Only the left and right margins, x and z, count here, and the bounds span 0 to fontSize
        /// in height; TextMeshPro also applies the top and bottom margins and measures the real
        /// glyphs.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            var box = rectTransform.rect;
            float left = box.xMin + margin.x, right = box.xMax - margin.z, width = Width(text);
            float min = alignment switch
            {
                TextAlignmentOptions.Left => left,
                TextAlignmentOptions.Right => right - width,
                _ => (left + right - width) / 2f,
            };
            textBounds = new Bounds { min = new Vector3(min, 0f, 0f), max = new Vector3(min + width, fontSize, 0f) };
        }

        /// <summary>
        /// Anything between angle brackets is dropped as a tag here, while TextMeshPro shows
        /// bracketed text that is not a tag it knows.
        /// </summary>
        private float Width(string value) =>
            Regex.Replace(value ?? "", "<[^>]*>", "").Length * CharWidth * fontSize;
    }
}
