// Stand-in for the Unity engine, which can't be had here: only the members the plug-in calls, on a
// fixed 1920 x 1080 screen. EngineLoop plays the engine's part: one RunFrame calls each live
// behaviour's Update, then its OnGUI, by name as the engine does, hands a queued click to that
// frame's GUI controls and keeps the labels the frame drew.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public Object(IntPtr pointer)
        {
        }
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
            EngineLoop.Behaviours.Add(this);
        }
    }

    /// <summary>A label drawn in the last frame.</summary>
    public readonly record struct DrawnLabel(string Text, Rect Rect);

    public static class EngineLoop
    {
        private static List<DrawnLabel> drawing = new();
        private static (float X, float Y)? pendingClick;

        internal static List<MonoBehaviour> Behaviours { get; } = new();

        internal static (float X, float Y)? FrameClick { get; private set; }

        public static IReadOnlyList<DrawnLabel> LastFrame { get; private set; } = Array.Empty<DrawnLabel>();

        /// <summary>Clicks the screen at a point on the next frame.</summary>
        public static void Click(float x, float y) => pendingClick = (x, y);

        public static void RunFrame()
        {
            FrameClick = pendingClick;
            pendingClick = null;
            drawing = new List<DrawnLabel>();
            Call("Update");
            Call("OnGUI");
            LastFrame = drawing;
            FrameClick = null;
        }

        /// <summary>Destroys every live behaviour, calling its OnDestroy, as the engine does when the game quits.</summary>
        public static void Quit()
        {
            Call("OnDestroy");
            Behaviours.Clear();
        }

        internal static void Drew(string text, Rect rect) => drawing.Add(new DrawnLabel(text, rect));

        private static void Call(string message)
        {
            foreach (var behaviour in Behaviours.ToArray())
            {
                behaviour.GetType()
                    .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                    ?.Invoke(behaviour, null);
            }
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        internal bool Contains((float X, float Y) point) =>
            point.X >= x && point.X < x + width && point.Y >= y && point.Y < y + height;
    }

    public class Texture
    {
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new();
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic,
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();

        public static Color color { get; set; } = new(1f, 1f, 1f, 1f);

        /// <summary>
        /// Only the text and position are kept and the style is ignored; Unity draws the label with
        /// the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => EngineLoop.Drew(text, position);

        /// <summary>
        /// This stub draws nothing; Unity renders the texture into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        /// <summary>
        /// Any click inside the rectangle counts here. Unity needs the mouse to be pressed and
        /// released on the button.
        /// </summary>
        public static bool Button(Rect position, string text) =>
            EngineLoop.FrameClick is { } click && position.Contains(click);

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            if (EngineLoop.FrameClick is not { } click || !position.Contains(click))
            {
                return value;
            }

            return leftValue + ((click.X - position.x) / position.width * (rightValue - leftValue));
        }
    }
}
