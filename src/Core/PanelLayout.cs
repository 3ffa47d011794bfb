/*
 * Computes where the reverse button goes on a panel. It sits just right of the title, shrinks to
 * an icon when the pill would cross the reserved right edge, and is clamped into range otherwise.
 */
namespace SorterReverser.Core;

internal readonly struct ReverseButtonPlacement(float left, float width,
    bool iconOnly, bool clamped)
{
    internal float Left { get; } = left;
    internal float Width { get; } = width;
    internal bool IconOnly { get; } = iconOnly;
    internal bool Clamped { get; } = clamped;
}

internal static class PanelLayout
{
    internal const float PillWidth = 54f;
    internal const float IconWidth = 26f;

    internal static ReverseButtonPlacement ReverseButton(
        float anchorLeft, float windowWidth, float titleRight,
        float gap = 10f, float reserve = 46f, float margin = 4f)
    {
        float min = anchorLeft + margin, width = PillWidth;
        // Example: anchor 0 and window 300 give max 200 for the pill. A title ending at 195 wants
        // 205, so the icon is used, max becomes 228 and 205 stands.
        float max = anchorLeft + windowWidth - reserve - width;
        var clamped = false;
        // Without a title edge the pill goes to the right limit and is marked clamped.
        if (float.IsNaN(titleRight))
            return new ReverseButtonPlacement(max, width, false, true);
        float wanted = titleRight + gap;
        var iconOnly = false;
        if (wanted > max) {
            iconOnly = true;
            width = IconWidth;
            max = anchorLeft + windowWidth - reserve - width;
            if (wanted > max) {
                wanted = max;
                clamped = true;
            }
        }
        // The left bound is applied last, so it wins over max in a narrow window.
        if (wanted < min) {
            wanted = min;
            clamped = true;
        }
        return new ReverseButtonPlacement(wanted, width, iconOnly, clamped);
    }
}
