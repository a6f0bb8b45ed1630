namespace JazzRadio.Core.Input;

/// <summary>What a hotkey action asks the radio to do.</summary>
public enum RadioAction
{
    TogglePlay,
    TogglePanel,
    /// <summary>
    /// Volume actions are expected to move by a step, which VolumeCurve.Step rounds and clamps.
    /// </summary>
    VolumeUp,
    VolumeDown,
}
