/*
 * Drives ReversalTransaction through two fakes. One is a table that counts writes and can fail or
 * silently lose a chosen write. The other is a state that logs each step, can throw at a named
 * step, and can fail its restore in several ways. Each test plans sorter 1 on the shared layout
 * and may tamper before the run. It then checks the status, the failure, the order of state calls
 * and the final cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SorterReverser.Core;
using Xunit;

namespace SorterReverser.Tests;

public class ReversalTransactionTests
{
    private sealed class Table : IConnectionTable
    {
        internal readonly int[] Cells = ConnectionPlanTests.Layout();
        /// <summary>
        /// Writes counts every write from 1. The write numbered Drop is skipped, and the one
        /// numbered FailAt is stored and then throws; zero disables either.
        /// </summary>
        internal int Writes, FailAt, Drop;
        public int Length => Cells.Length;
        public int Read(int i) => Cells[i];
        public void Write(int i, int v)
        {
            if (++Writes == Drop) return;
            Cells[i] = v;
            if (Writes == FailAt) throw new IOException();
        }
    }

    private sealed class State : IReversalState
    {
        internal readonly List<string> Log = new();
        internal readonly Exception Thrown = new InvalidOperationException();
        /// <summary>
        /// ApplyTargets sets Changed and a working restore clears it. MatchesBefore needs Changed
        /// clear and Stale false, while MatchesAfter needs Changed set.
        /// </summary>
        internal bool Changed, Stale, RestoreResult = true, RestoreWorks = true;
        internal string Throw;
        internal Exception RestoreThrows;
        internal Action OnPose;
        private void Do(string name) { Log.Add(name); if (name == Throw) throw Thrown; }
        public bool MatchesBefore() { Do(nameof(MatchesBefore)); return !Stale && !Changed; }
        public void ApplyTargets() { Do(nameof(ApplyTargets)); Changed = true; }
        /// <summary>
        /// OnPose runs before the step is logged or thrown, so a test can alter the table at the
        /// pose step.
        /// </summary>
        public void ApplyPose() { OnPose?.Invoke(); Do(nameof(ApplyPose)); }
        public void ApplyCargoPolicy() => Do(nameof(ApplyCargoPolicy));
        public bool MatchesAfter() { Do(nameof(MatchesAfter)); return Changed; }
        public bool TryRestore()
        {
            Do(nameof(TryRestore));
            if (RestoreThrows != null) throw RestoreThrows;
            if (RestoreWorks) Changed = false;
            return RestoreResult;
        }
    }

    private static CommitResult Run(Table t, State s, Action tamper = null)
    {
        Assert.True(ConnectionPlan.TryCreate(t, 1, out var plan, out _));
        // The tamper runs after planning, so the image the plan captured no longer matches the
        // table.
        tamper?.Invoke();
        return ReversalTransaction.Run(plan, s);
    }

    [Fact]
    public void ReversedCallsStateInOrder()
    {
        var t = new Table();
        var s = new State();
        var r = Run(t, s);
        Assert.Equal(CommitStatus.Reversed, r.Status);
        Assert.Null(r.Failure);
        Assert.Equal(new[] { "MatchesBefore", "ApplyTargets", "ApplyPose", "ApplyCargoPolicy", "MatchesAfter" }, s.Log);
        Assert.Equal(ConnectionPlanTests.E(3, 5, false), t.Cells[17]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StaleStateOrLinksWriteNothing(bool links)
    {
        var t = new Table();
        var s = new State { Stale = !links };
        // Changing cell 40 stops the transaction before any state call or write, so the links are
        // checked first. A stale state stops it after its single MatchesBefore.
        var r = Run(t, s, () => { if (links) t.Cells[40] = 7; });
        Assert.Equal(CommitStatus.Stale, r.Status);
        Assert.Equal(0, t.Writes);
        Assert.Equal(links ? new string[0] : new[] { "MatchesBefore" }, s.Log);
    }

    [Fact]
    public void FailureAfterSwapRollsBackLinksAndState()
    {
        var t = new Table();
        // The pose step throws after the links are swapped, so both the cells and the state's
        // Changed flag must be undone.
        var s = new State { Throw = "ApplyPose" };
        var r = Run(t, s);
        Assert.Equal(CommitStatus.RolledBack, r.Status);
        Assert.Same(s.Thrown, r.Failure);
        Assert.Equal(ConnectionPlanTests.Layout(), t.Cells);
        Assert.Contains("TryRestore", s.Log);
        Assert.False(s.Changed);
    }

    [Theory]
    [InlineData(5, 0)]
    [InlineData(0, 5)]
    public void FailedLinkWriteRollsBackWithoutTouchingState(int failAt, int drop)
    {
        // Both cases break the fifth link write: FailAt stores it and throws IOException, while
        // Drop loses it and the transaction reports InvalidOperationException. Either way the
        // state is only checked twice and never applied.
        var t = new Table { FailAt = failAt, Drop = drop };
        var s = new State();
        var r = Run(t, s);
        Assert.Equal(CommitStatus.RolledBack, r.Status);
        Assert.IsType(failAt > 0 ? typeof(IOException) : typeof(InvalidOperationException), r.Failure);
        Assert.Equal(ConnectionPlanTests.Layout(), t.Cells);
        Assert.Equal(new[] { "MatchesBefore", "MatchesBefore" }, s.Log);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void IncompleteRestoreIsRollbackFailed(int mode)
    {
        // The modes are: 0, restore returns false; 1, it returns true without undoing; 2, it
        // throws; 3, the ninth link write is lost; 4, cell 56 changes at the pose step. Every mode
        // must end as RollbackFailed. Where an extra exception arises (modes 2 and 3), the
        // original failure comes first inside an AggregateException.
        var t = new Table { Drop = mode == 3 ? 9 : 0 };
        var s = new State
        {
            Throw = "ApplyPose",
            RestoreResult = mode != 0,
            RestoreWorks = mode != 1,
            RestoreThrows = mode == 2 ? new IOException() : null,
            OnPose = () => { if (mode == 4) t.Cells[56] = 7; },
        };
        var r = Run(t, s);
        Assert.Equal(CommitStatus.RollbackFailed, r.Status);
        var first = mode is 2 or 3 ? Assert.IsType<AggregateException>(r.Failure).InnerExceptions[0] : r.Failure;
        Assert.Same(s.Thrown, first);
    }
}
