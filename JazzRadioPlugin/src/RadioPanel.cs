/*
 * Draws the player panel with IMGUI in panel-local base coordinates, which Inner converts through
 * PanelLayout and the scale, and reports the frame's play click and slider value as a PanelInput.
 * Decorations are solid rectangles from Fill, which tints Unity's white texture. Real controls are
 * drawn invisibly over them through Ghost, so only the art is seen while input still works. Draw
 * paints in a fixed order: frame, header, title lines, button, volume and finally scanlines over
 * everything.
 */
using System;
using JazzRadio.Core.Layout;
using JazzRadio.Core.Playback;
using JazzRadio.Core.Text;
using UnityEngine;

namespace JazzRadio.Plugin;

/// <summary>
/// IMGUI player panel: header with signal bars and state, scrolling title, play button and
/// segmented volume slider. Geometry and animation tuning come from JazzRadio.Core.
/// </summary>
internal sealed class RadioPanel
{
    private const int VolumeSegments = 20;
    private const int SignalBars = 5;
    private const int TitleFontSize = 15;
    private const float TitleWidth = 316f;
    private const double MarqueeSpeed = 4;

    private static readonly Color Backdrop = new(0.025f, 0.040f, 0.055f, 0.93f);
    private static readonly Color Frame = new(0.42f, 0.78f, 0.82f, 0.85f);
    private static readonly Color FrameDim = new(0.42f, 0.78f, 0.82f, 0.22f);
    private static readonly Color Scanline = new(0f, 0f, 0f, 0.22f);
    private static readonly Color Amber = new(1.00f, 0.71f, 0.26f, 1f);
    private static readonly Color AmberDim = new(1.00f, 0.71f, 0.26f, 0.16f);
    private static readonly Color Hot = new(1.00f, 0.36f, 0.20f, 1f);
    private static readonly Color Cream = new(0.96f, 0.91f, 0.80f, 1f);
    private static readonly Color Muted = new(0.50f, 0.60f, 0.63f, 1f);
    private static readonly Color LiveRed = new(0.95f, 0.26f, 0.22f, 1f);
    private static readonly Color White = new(1f, 1f, 1f, 1f);
    private static readonly Color Invisible = new(1f, 1f, 1f, 0f);

    private readonly float scale;
    private Styles? styles;

    public RadioPanel(float scale)
    {
        this.scale = scale;
    }

    public PanelInput Draw(
        PanelRect panel, PlayerStatus status, float volume, double seconds, DateTimeOffset now)
    {
        // Styles copy GUI.skin.label, so they are built on the first Draw, which runs from OnGUI,
        // and then reused.
        var style = styles ??= new Styles(scale);
        DrawChrome(panel);
        DrawHeader(panel, style, status, seconds);

        var titleMax = 38;
        var titleWindow = DisplayText.Marquee(DisplayText.Title(status), titleMax, seconds, MarqueeSpeed);
        GUI.Label(Inner(panel, 12f, 31f, TitleWidth, 22f), titleWindow, style.Title);
        GUI.Label(Inner(panel, 12f, 52f, TitleWidth, 16f), DisplayText.Subtitle(status, now), style.Subtitle);

        var toggled = DrawToggle(panel, style, status.IsActive);
        var newVolume = DrawVolume(panel, style, volume);
        DrawScanlines(panel);
        // A slider reading within 0.001 of the current volume counts as no change, e.g. 0.4
        // against 0.4005 gives null, so the controller does not reset its save debounce every
        // frame.
        return new PanelInput(toggled, Math.Abs(newVolume - volume) > 0.001f ? VolumeCurve.Clamp(newVolume) : null);

    }

    private void DrawChrome(PanelRect panel)
    {
        Fill(Inner(panel, 0f, 0f, PanelLayout.BaseWidth, PanelLayout.BaseHeight), Backdrop);
        Outline(panel, 0f, 0f, PanelLayout.BaseWidth, PanelLayout.BaseHeight, FrameDim);
        // The eight short Frame strips form corner brackets, one horizontal and one vertical per
        // corner, laid over the dim full outline.
        Fill(Inner(panel, 0f, 0f, 12f, Px), Frame);
        Fill(Inner(panel, 0f, 0f, Px, 12f), Frame);
        Fill(Inner(panel, 328f, 0f, 12f, Px), Frame);
        Fill(Inner(panel, PanelLayout.BaseWidth - Px, 0f, Px, 12f), Frame);
        Fill(Inner(panel, 0f, PanelLayout.BaseHeight - Px, 12f, Px), Frame);
        Fill(Inner(panel, 0f, 92f, Px, 12f), Frame);
        Fill(Inner(panel, 328f, PanelLayout.BaseHeight - Px, 12f, Px), Frame);
        Fill(Inner(panel, PanelLayout.BaseWidth - Px, 92f, Px, 12f), Frame);
        Fill(Inner(panel, 12f, 27f, TitleWidth, Px), FrameDim);
    }

    private void DrawHeader(PanelRect panel, Styles s, PlayerStatus status, double seconds)
    {
        GUI.Label(Inner(panel, 12f, 6f, 90f, 18f), "JAZZ RADIO", s.Header);

        var levels = PanelArt.SignalLevels(seconds, SignalBars, status.State == PlayerState.Playing);
        for (var i = 0; i < levels.Length; i++)
        {
            // Bars share a baseline at y 19 and grow upward; a level of 1 gives height 10, drawn
            // from y 9 to 19, with bars 5 units apart starting at x 98.
            var height = 10 * levels[i];
            Fill(Inner(panel, 98 + i * 5, 19 - height, 3f, height),
                status.State == PlayerState.Playing ? Amber : AmberDim);
        }

        var hasLink = status.State is PlayerState.Resolving
            or PlayerState.Buffering or PlayerState.Reconnecting;
        var stateColor = status.State switch
        {
            PlayerState.Playing => LiveRed,
            PlayerState.Error => Hot,
            _ when hasLink => Amber,
            _ => Muted,
        };
        // Playing shows a hollow circle whenever Blink is false and a filled one otherwise; every
        // other state always shows the filled circle.
        var prefix = status.State == PlayerState.Playing && !PanelArt.Blink(seconds, 1.6) ? "○ " : "● ";
        // The shared State style is recoloured every frame; Resolving, Buffering and Reconnecting
        // text drops to Muted whenever Blink is false, giving a flash against Amber.
        s.State.normal.textColor = hasLink && !PanelArt.Blink(seconds, 0.8) ? Muted : stateColor;
        GUI.Label(Inner(panel, 170f, 6f, 158f, 18f), prefix + DisplayText.StateLabel(status), s.State);
    }

    private bool DrawToggle(PanelRect panel, Styles s, bool active)
    {
        var rect = Inner(panel, 12f, 75f, 64f, 20f);
        Fill(rect, AmberDim);
        Outline(panel, 12f, 75f, 64f, 20f, Amber);
        GUI.Label(rect, active ? "■ STOP" : "► PLAY", s.Button);
        // The label carries the visible text; the transparent button over the same rect returns
        // true on the frame it is clicked.
        return Ghost(() => GUI.Button(rect, string.Empty));
    }

    private float DrawVolume(PanelRect panel, Styles s, float volume)
    {
        var lit = PanelArt.LitSegments(volume, VolumeSegments);
        for (var i = 0; i < VolumeSegments; i++)
        {
            // Unlit segments are dim; lit ones are Amber except the top three, indices 17 to 19,
            // which turn Hot.
            var color = i >= lit ? AmberDim : i >= VolumeSegments - 3 ? Hot : Amber;
            Fill(Inner(panel, 86f + i * 10f, 80f, 8f, 10f), color);
        }
        GUI.Label(Inner(panel, 290f, 76f, 38f, 18f), DisplayText.Percent(volume), s.Percent);
        // The invisible slider spans the segment row, and its return value goes back to Draw for
        // the change check.
        return Ghost(() => GUI.HorizontalSlider(Inner(panel, 82f, 78f, 206f, 14f), volume, 0f, 1f));
    }

    private void DrawScanlines(PanelRect panel)
    {
        // Lines sit at y 2, 5, ... 101, 34 in all, laid over everything drawn before.
        for (var y = 2f; y < 103f; y += 3f)
        {
            Fill(Inner(panel, 1f, y, 338f, Px), Scanline);
        }
    }

    /// <summary>
    /// Reciprocal of the scale clamped to 0.5..3: scale 2 gives 0.5, and scale 5 is treated as 3
    /// and gives about 0.333.
    /// </summary>
    private float Px => 1f / Math.Clamp(scale, 0.5f, 3f);

    private void Outline(PanelRect panel, float x, float y, float w, float h, Color color)
    {
        Fill(Inner(panel, x, y, w, Px), color);
        Fill(Inner(panel, x, y + h - Px, w, Px), color);
        Fill(Inner(panel, x, y, Px, h), color);
        Fill(Inner(panel, x + w - Px, y, Px, h), color);
    }

    private static void Fill(Rect rect, Color color)
    {
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        // Restores the global tint so later labels and controls are not coloured.
        GUI.color = White;
    }

    /// <summary>Runs an IMGUI control fully transparent so the hand-drawn art shows through.</summary>
    private static T Ghost<T>(Func<T> control)
    {
        // The finally block restores White even if the control throws, so the rest of the panel is
        // not left invisible.
        GUI.color = Invisible;
        try
        {
            return control();
        }
        finally
        {
            GUI.color = White;
        }
    }

    private static Rect ToRect(PanelRect r) => new(r.X, r.Y, r.Width, r.Height);

    private Rect Inner(PanelRect panel, float x, float y, float w, float h) =>
        ToRect(PanelLayout.Inner(panel, scale, x, y, w, h));

    private sealed class Styles
    {
        public Styles(float scale)
        {
            Header = Make(12, Amber, scale, FontStyle.Bold, TextAnchor.MiddleLeft);
            State = Make(11, Muted, scale, FontStyle.Bold, TextAnchor.MiddleRight);
            Title = Make(TitleFontSize, Cream, scale, FontStyle.Normal, TextAnchor.MiddleLeft);
            Subtitle = Make(11, Muted, scale, FontStyle.Normal, TextAnchor.MiddleLeft);
            Button = Make(11, Amber, scale, FontStyle.Bold, TextAnchor.MiddleCenter);
            Percent = Make(11, Amber, scale, FontStyle.Bold, TextAnchor.MiddleRight);
        }

        public GUIStyle Header { get; }
        public GUIStyle State { get; }
        public GUIStyle Title { get; }
        public GUIStyle Subtitle { get; }
        public GUIStyle Button { get; }
        public GUIStyle Percent { get; }

        /// <summary>
        /// Font size is the base size times scale, rounded half to even and never below 8: 15 at
        /// scale 1.5 gives 22.5, rounded to 22; 11 at scale 0.5 gives 5.5, rounded to 6, then
        /// raised to 8.
        /// </summary>
        private static GUIStyle Make(int size, Color color, float scale, FontStyle fontStyle, TextAnchor alignment) =>
            new(GUI.skin.label)
            {
                fontSize = Math.Max(8, (int)Math.Round(size * scale)),
                wordWrap = false,
                fontStyle = fontStyle,
                alignment = alignment,
                normal = { textColor = color },
            };
    }
}
