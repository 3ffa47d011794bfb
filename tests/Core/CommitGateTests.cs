/*
 * Checks the gate's exclusion between saves and commits. Saves nest by count, a commit starts only
 * when no save is open and no commit runs, and no save starts during a commit. A commit ended with
 * a world marks that world: its saves are refused until a later commit ends with a different
 * world.
 */
using SorterReverser.Core;
using Xunit;

namespace SorterReverser.Tests;

public class CommitGateTests
{
    [Fact]
    public void SavesAndCommitsExcludeEachOther()
    {
        var g = new CommitGate();
        var w = new object();
        Assert.True(g.BeginSave(w));
        Assert.True(g.BeginSave(w));
        Assert.False(g.BeginCommit());
        g.EndSave();
        Assert.False(g.BeginCommit());
        g.EndSave();
        Assert.True(g.BeginCommit());
        Assert.False(g.BeginCommit());
        Assert.False(g.BeginSave(w));
        g.EndCommit();
        Assert.True(g.BeginSave(w));
    }

    [Fact]
    public void UnmatchedEndSaveGivesNoCredit()
    {
        var g = new CommitGate();
        // An EndSave with no open save does not push the count below zero, so one later BeginSave
        // still blocks commits.
        g.EndSave();
        Assert.True(g.BeginSave(new object()));
        Assert.False(g.BeginCommit());
    }

    [Fact]
    public void FailedWorldRefusedUntilReplaced()
    {
        var g = new CommitGate();
        object a = new object(), b = new object();
        Assert.True(g.BeginCommit());
        g.EndCommit(a);
        Assert.False(g.BeginSave(a));
        Assert.True(g.BeginSave(b));
        g.EndSave();
        Assert.True(g.BeginCommit());
        g.EndCommit();
        // EndCommit with no world leaves the mark on a in place.
        Assert.False(g.BeginSave(a));
        Assert.True(g.BeginCommit());
        g.EndCommit(b);
        Assert.True(g.BeginSave(a));
        Assert.False(g.BeginSave(b));
    }
}
