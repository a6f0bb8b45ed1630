namespace JazzRadio.Plugin;

/// <summary>What the player clicked on the panel this frame.</summary>
internal readonly record struct PanelInput(bool TogglePlayClicked, float? NewVolume);
