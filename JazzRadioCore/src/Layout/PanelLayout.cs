namespace JazzRadio.Core.Layout;

/// <summary>An axis-aligned screen rectangle in whole-screen pixel coordinates (top-left origin).</summary>
public readonly record struct PanelRect(float X, float Y, float Width, float Height);

/// <summary>
/// Pure geometry for the floating cluster overlay. The panel is a small fixed plate, pinned to a
/// screen corner and scaled from the base design (340 × 104, authored at scale 1.0); inner elements
/// of the design are positioned through <see cref="Inner"/>, so the look is resized as a whole.
/// </summary>
public static class PanelLayout
{
    /// <summary>Width of the plate at scale 1.0 (reference: 340 px).</summary>
    public const float BaseWidth = 340f;

    /// <summary>Height of the plate at scale 1.0 (reference: 104 px).</summary>
    public const float BaseHeight = 104f;

    /// <summary>Screen rectangle of the plate for an anchor, with the given edge margin and scale factor.</summary>
    public static PanelRect Compute(PanelAnchor anchor, int screenWidth, int screenHeight, float margin, float scale)
    {
        // The scale is clamped to [0.5, 3], so the plate is never smaller than 170 × 52 or larger
        // than 1020 × 312.
        var s = Math.Clamp(scale, 0.5f, 3f);
        var width = BaseWidth * s;
        var height = BaseHeight * s;
        var m = Math.Max(0f, margin);

        // Bottom anchors are measured from the far edge. For example, at scale 1 on a 1920 px wide
        // screen with margin 10, a right anchor gives x = 1920 - 340 - 10 = 1570.
        var left = anchor is PanelAnchor.TopLeft or PanelAnchor.BottomLeft;
        var top = anchor is PanelAnchor.TopLeft or PanelAnchor.TopRight;

        var x = left ? m : (screenWidth - width) - m;
        var y = top ? m : (screenHeight - height) - m;

        // If the plate is wider or taller than the screen, it sticks to the top-left edge rather
        // than going negative. The width and height are left unclamped.
        return new PanelRect(Math.Max(0f, x), Math.Max(0f, y), width, height);
    }

    /// <summary>
    /// A rectangle inside the plate given in design units (authored at scale 1.0), scaled with it:
    /// these position the elements of the layout relative to the plate.
    /// </summary>
    public static PanelRect Inner(PanelRect panel, float scale, float x, float y, float w, float h)
    {
        // This must use the same clamp as Compute, or the inner elements drift off the plate at
        // extreme scales.
        var s = Math.Clamp(scale, 0.5f, 3f);
        return new PanelRect(panel.X + (x * s), panel.Y + (y * s), w * s, h * s);
    }
}
