/*
 * Builds a 64-cell connection table with 16 cells per entity, in which sorter 1 picks from entity
 * 2 slot 3 and inserts into entity 3 slot 5, and those two slots link back to the sorter. Checks
 * that planning rejects broken layouts with a specific error and that applying writes exactly the
 * swapped image. Also checks that planning and applying again restores the layout, and that a
 * write journal undoes partial writes.
 */
using System;
using System.Collections.Generic;
using SorterReverser.Core;
using Xunit;

namespace SorterReverser.Tests;

public class ConnectionPlanTests
{
    /// <summary>
    /// Encodes a port and direction the same way the plan does, so the tests build valid cells
    /// without fixed numbers.
    /// </summary>
    internal static int E(int entity, int slot, bool output) => ConnectionPlan.Encode(new Port(entity, slot), output);

    // Sorter 1 picks from 2:3 and inserts into 3:5.
    internal static int[] Layout()
    {
        // Cell 17 is the sorter's slot 1 (its pick) and cell 16 its slot 0 (its insert); cells 35
        // and 53 are the far ends pointing back at those slots.
        var c = new int[64];
        c[17] = E(2, 3, false);
        c[16] = E(3, 5, true);
        c[35] = E(1, 1, true);
        c[53] = E(1, 0, false);
        return c;
    }

    [Theory]
    [InlineData(4, -1, 0, GraphError.InvalidSorter)]
    [InlineData(1, 17, 0x02000002, GraphError.InvalidPick)]
    [InlineData(1, 17, 0x23000001, GraphError.InvalidPick)]
    [InlineData(1, 16, 0x05000009, GraphError.InvalidInsert)]
    [InlineData(1, 16, 0x05000002, GraphError.SameEndpoint)]
    [InlineData(1, 35, 0, GraphError.PickBacklink)]
    [InlineData(1, 53, 0x00000001, GraphError.InsertBacklink)]
    public void TryCreateRejectsBrokenLayouts(int sorter, int cell, int value, object expected)
    {
        var c = Layout();
        // Sorter 4's block would start at cell 64, the table's length, so that case changes no
        // cell. Each other case overwrites one cell; clearing cell 35 removes the pick's
        // back-link.
        if (cell >= 0) c[cell] = value;
        Assert.False(ConnectionPlan.TryCreate(new ArrayConnections(c), sorter, out var plan, out var error));
        Assert.Null(plan);
        Assert.Equal((GraphError)expected, error);
    }

    [Fact]
    public void ApplyWritesExactReversedImage()
    {
        var c = Layout();
        var t = new ArrayConnections(c);
        Assert.True(ConnectionPlan.TryCreate(t, 1, out var plan, out var error));
        Assert.Equal(GraphError.None, error);
        plan.Apply(new WriteJournal());
        var expected = Layout();
        expected[17] = E(3, 5, false);
        expected[16] = E(2, 3, true);
        expected[35] = E(1, 0, false);
        expected[53] = E(1, 1, true);
        Assert.Equal(expected, c);
        Assert.True(plan.Matches(true));
        Assert.False(plan.Matches(false));

        Assert.True(ConnectionPlan.TryCreate(t, 1, out var back, out _));
        back.Apply(new WriteJournal());
        Assert.Equal(Layout(), c);

        // Cell 56 lies outside the four swapped cells, yet the match now fails, so Matches
        // compares the whole image rather than only its own cells.
        c[56] = 7;
        Assert.False(plan.Matches(false));
    }

    [Fact]
    public void JournalRefusesChangedCellAndRestoresWrites()
    {
        var c = Layout();
        Assert.True(ConnectionPlan.TryCreate(new ArrayConnections(c), 1, out var plan, out _));
        c[53] = 99;
        var journal = new WriteJournal();
        // Cell 53 changed after planning, so Apply throws after it has already written cell 17.
        // Restore puts back only what the journal wrote and leaves the 99.
        Assert.Throws<InvalidOperationException>(() => plan.Apply(journal));
        Assert.NotEqual(Layout()[17], c[17]);
        var errors = new List<Exception>();
        Assert.True(journal.Restore(errors));
        Assert.Empty(errors);
        var expected = Layout();
        expected[53] = 99;
        Assert.Equal(expected, c);
    }
}
