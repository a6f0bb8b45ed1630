namespace JazzRadio.Core.Layout;

/// <summary>Where on the screen the floating panel is pinned.</summary>
public enum PanelAnchor
{
    /// <summary>
    /// The horizontal and vertical edges are read from the name alone: Left/Right picks the X side
    /// and Top/Bottom the Y side.
    /// </summary>
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}
