namespace JazzRadio.Core.Playback;

public static class VolumeCurve
{
    /// <summary>Clamps a user-facing volume into [0, 1].</summary>
    public static float Clamp(float volume) => float.IsNaN(volume) ? 0f : Math.Clamp(volume, 0f, 1f);

    /// <summary>
    /// Physical gain for a user-facing volume: a quadratic perceptual curve, so slider steps
    /// sound roughly even instead of being bunched at the top.
    /// </summary>
    public static float ToGain(float volume)
    {
        var v = Clamp(volume);
        // For example, a volume of 0.5 gives a gain of 0.25, and 0.1 gives 0.01.
        return v * v;
    }

    /// <summary>Applies a hotkey step and keeps the result rounded and clamped.</summary>
    public static float Step(float volume, float delta) => Clamp((float)Math.Round(volume + delta, 2));
}
