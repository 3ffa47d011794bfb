/*
 * Pure checks on raw values: whether a belt sample lands inside both its segment and the path's
 * interior, and whether a sorter holds nothing and is at a point where it may be moved.
 */
namespace SorterReverser.Core;

internal static class VanillaRules
{
    internal static bool TryKeepBeltSample(int segmentStart,
            int segmentLength, int pivotOffset, int pathLength,
            short offset, out int sample)
    {
        sample = 0;
        long segmentEnd = (long)segmentStart + segmentLength;
        if (segmentStart < 0 || segmentLength <= 0 ||
            segmentEnd > pathLength || pivotOffset < 0 ||
            pivotOffset >= segmentLength) return false;
        // The sum is done in long to avoid overflow. For example, start 10, length 20, pivot 5,
        // offset -3 and path 100 give 12, which is inside [10,30) and 4..94.
        long value = (long)segmentStart + pivotOffset + offset;
        if (value < 4 || value > pathLength - 6L) return false;
        if (value < segmentStart || value >= segmentEnd) return false;
        sample = (int)value;
        return true;
    }
    internal static bool AtSafePoint(bool bidirectional, bool picking,
            int time, int itemId, int itemCount, int itemInc,
            int stackCount)
    {
        return itemId == 0 && itemCount == 0 && itemInc == 0 &&
               stackCount == 0 && (bidirectional ||
               (picking && time == 0));
    }
}
