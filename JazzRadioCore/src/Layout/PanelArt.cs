using JazzRadio.Core.Playback;

namespace JazzRadio.Core.Layout;

/// <summary>
/// Pure maths the cluster art is drawn from, kept here (and tested) so the look has deterministic
/// behaviour: how many red segments the faders light for a volume, the idle level of the "signal"
/// bars and the period of the live dot's blink. The renderer only turns these into pixels.
/// </summary>
public static class PanelArt
{
    /// <summary>Resting height of the signal bars while the player is stopped.</summary>
    private const float IdleLevel = 0.15f;

    /// <summary>Red segments a vu-meter has lit at <paramref name="volume"/> out of <paramref name="count"/>.</summary>
    public static int LitSegments(float volume, int count) =>
        count <= 0 ? 0 : (int)Math.Round(VolumeCurve.Clamp(volume) * count);

    /// <summary>
    /// Relative heights (0–1, silence at 0.15) of the meter bars. While <paramref name="active"/>
    /// they move continuously with time, derived from two sines with a different phase per bar.
    /// </summary>
    public static float[] SignalLevels(double seconds, int bars, bool active)
    {
        // A negative bar count yields an empty array rather than throwing.
        var levels = new float[Math.Max(0, bars)];
        for (var i = 0; i < levels.Length; i++)
        {
            // Bars that are stopped all sit at the same flat level, so the meter never looks like
            // it is playing.
            levels[i] = active ? Wave(seconds, i) : IdleLevel;
        }

        // A fresh array is returned on every call, so callers may keep or change it.
        return levels;
    }

    /// <summary>The "ON AIR" dot blinks (on for the first half of each period) while playing.</summary>
    public static bool Blink(double seconds, double period) =>
        period <= 0 || Math.Max(0, seconds) % period < period / 2;

    /// <summary>The bar height at <paramref name="seconds"/>, kept within [0.15, 1] whatever the phase.</summary>
    private static float Wave(double seconds, int bar) =>
        (float)Math.Clamp(
            0.5 + 0.30 * Math.Sin((seconds * 5.1) + (bar * 1.7)) + 0.20 * Math.Sin((seconds * 8.3) + (bar * 2.9)),
            0.15,
            1.0);
}
