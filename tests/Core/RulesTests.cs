/*
 * Table-driven checks of pure rules: where the reverse button goes and whether it shrinks or is
 * clamped, which belt sample survives, when a sorter is at a point where it may be reversed, and
 * which assembly file is chosen.
 */
using System;
using System.IO;
using SorterReverser.Core;
using Xunit;

namespace SorterReverser.Tests;

public class RulesTests
{
    [Theory]
    [InlineData(20f, 300f, 100f, 110f, 54f, false, false)]
    [InlineData(20f, 300f, 215f, 225f, 26f, true, false)]
    [InlineData(20f, 300f, 300f, 248f, 26f, true, true)]
    [InlineData(20f, 60f, 20f, 24f, 26f, true, true)]
    [InlineData(20f, 300f, float.NaN, 220f, 54f, false, true)]
    public void ReverseButtonPlacement(float anchor, float window, float title,
        float left, float width, bool icon, bool clamped)
    {
        // Short titles get the 54-wide labelled button 10 units past the title, so 100 gives 110.
        // At 215 it becomes the 26-wide icon-only button at 225. A title at the window's edge, a
        // narrow window or a NaN title is clamped.
        var p = PanelLayout.ReverseButton(anchor, window, title);
        Assert.Equal(left, p.Left);
        Assert.Equal(width, p.Width);
        Assert.Equal(icon, p.IconOnly);
        Assert.Equal(clamped, p.Clamped);
    }

    [Theory]
    [InlineData(10, 20, 5, 100, -3, 12)]
    [InlineData(10, 20, 5, 100, -6, -1)]
    [InlineData(10, 20, 5, 100, 15, -1)]
    [InlineData(0, 20, 4, 100, 0, 4)]
    [InlineData(0, 20, 3, 100, 0, -1)]
    [InlineData(80, 20, 14, 100, 0, 94)]
    [InlineData(80, 20, 15, 100, 0, -1)]
    [InlineData(-1, 20, 5, 100, 0, -1)]
    [InlineData(10, 20, 5, 25, 0, -1)]
    [InlineData(10, 20, -1, 100, 1, -1)]
    [InlineData(10, 20, 20, 100, -5, -1)]
    public void BeltSampleMustLieInSegmentAndPathInterior(int start, int length,
        int pivot, int path, int offset, int expected)
    {
        // The passing cases fit sample = start + pivot + offset; for example, 10+5-3 gives 12. A
        // sample fails outside [start, start+length), and for a path of 100 only 4 to 94 pass (3
        // and 95 fail). It also fails when the segment runs past the path or the pivot is negative
        // or not below length. On failure sample is 0.
        var ok = VanillaRules.TryKeepBeltSample(start, length, pivot, path, (short)offset, out var sample);
        Assert.Equal(expected >= 0, ok);
        Assert.Equal(Math.Max(expected, 0), sample);
    }

    [Theory]
    [InlineData(false, true, 0, 0, 0, 0, 0, true)]
    [InlineData(false, true, 0, 5, 0, 0, 0, false)]
    [InlineData(false, true, 0, 0, 1, 0, 0, false)]
    [InlineData(false, true, 0, 0, 0, 1, 0, false)]
    [InlineData(false, true, 0, 0, 0, 0, 1, false)]
    [InlineData(false, false, 0, 0, 0, 0, 0, false)]
    [InlineData(false, true, 3, 0, 0, 0, 0, false)]
    [InlineData(true, false, 3, 0, 0, 0, 0, true)]
    [InlineData(true, false, 3, 5, 0, 0, 0, false)]
    public void AtSafePointNeedsEmptyIdleSorter(bool bidi, bool picking, int time,
        int id, int count, int inc, int stack, bool expected)
    {
        // A one-way sorter must be picking at time 0 with no item id, count, inc or stack. A
        // two-way sorter passes while not picking at time 3, but it still needs no cargo.
        Assert.Equal(expected, VanillaRules.AtSafePoint(bidi, picking, time, id, count, inc, stack));
    }

    [Fact]
    public void ChooseAssemblyPath()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var loc = Path.Combine(dir, "x.dll");
            var game = Path.Combine(dir, "Assembly-CSharp.dll");
            // With neither file present Choose gives null. The game's Assembly-CSharp.dll is taken
            // once it exists, and the given location wins once it exists too.
            Assert.Null(AssemblyPaths.Choose(loc, dir));
            File.WriteAllText(game, "");
            Assert.Equal(game, AssemblyPaths.Choose(loc, dir));
            File.WriteAllText(loc, "");
            Assert.Equal(loc, AssemblyPaths.Choose(loc, dir));
        }
        finally { Directory.Delete(dir, true); }
    }
}
