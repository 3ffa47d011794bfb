/*
 * Runs a reversal as an all-or-nothing change. Run first checks that the connection plan and the
 * state still match their before images, returning Stale otherwise. It then applies the connection
 * swap through a WriteJournal, verifies it, applies the state changes and verifies everything. On
 * any exception it undoes the journal in reverse, restores state only if the connection writes had
 * passed, rechecks both before images and reports RolledBack or RollbackFailed.
 */
using System;
using System.Collections.Generic;
namespace SorterReverser.Core;

internal sealed class WriteJournal
{
    private readonly List<(IConnectionTable table, int index, int oldValue,
        int newValue)> entries = new(8);
    internal void Write(IConnectionTable table, int index, int oldValue,
        int newValue)
    {
        // A write is refused unless the cell still holds what the caller expects, so changes made
        // elsewhere are detected rather than overwritten.
        if (table.Read(index) != oldValue) throw new
            InvalidOperationException(
                         $"Connection cell {index} changed before write.");
        // The entry is recorded before writing, so a write that throws or reads back wrong is
        // still covered by Restore.
        entries.Add((table, index, oldValue, newValue));
        table.Write(index, newValue);
        if (table.Read(index) != newValue) throw new
            InvalidOperationException(
                         $"Connection cell {index} did not retain the write.");
    }
    internal bool Restore(List<Exception> errors)
    {
        var exact = true;
        // Entries are undone newest first. A cell already at its old value is left alone, and one
        // holding neither value is reported, kept, and marks the result inexact.
        for (var i=entries.Count-1; i>=0; --i) {
            var entry = entries[i];
            try {
                int current = entry.table.Read(entry.index);
                if (current == entry.oldValue) continue;
                if (current != entry.newValue) {
                    errors.Add(new InvalidOperationException(
                        $"Connection cell {entry.index} no longer belongs " +
                        "to the transaction."));
                    exact = false; continue;
                }
                entry.table.Write(entry.index, entry.oldValue);
                if (entry.table.Read(entry.index) != entry.oldValue) exact=false;
            } catch (Exception ex) { errors.Add(ex); exact = false; }
        }
        return exact;
    }
}

internal readonly struct CommitResult(
    CommitStatus status, Exception failure = null)
{
    internal readonly CommitStatus Status = status;
    internal readonly Exception Failure = failure;
}

internal static class ReversalTransaction
{
    internal static CommitResult Run(ConnectionPlan connections,
        IReversalState state)
    {
        // An exception during the precheck also counts as Stale, since nothing has been written
        // yet.
        try {
            if (!connections.Matches(false) ||
                !state.MatchesBefore())
                return new CommitResult(CommitStatus.Stale);
        } catch (Exception ex) {
            return new CommitResult(CommitStatus.Stale, ex);
        }
        var journal = new WriteJournal();
        var connectionsCommitted = false;
        try {
            connections.Apply(journal);
            if (!connections.Matches(true))
                throw new InvalidOperationException(
                    "Connection readback did not match the exact " +
                    "swap.");
            connectionsCommitted = true;
            state.ApplyTargets(); state.ApplyPose();
            state.ApplyCargoPolicy();
            if (!state.MatchesAfter() ||
                !connections.Matches(true))
                throw new InvalidOperationException(
                    "Final readback did not match the prepared state.");
            return new CommitResult(CommitStatus.Reversed);
        } catch (Exception ex) {
            var errors = new List<Exception> { ex };
            bool links = journal.Restore(errors);
            // State is only touched after connectionsCommitted is set, so before that it needs no
            // restore and counts as exact.
            bool stateExact = !connectionsCommitted;
            if (connectionsCommitted) {
                try { stateExact = state.TryRestore(); } catch (Exception rollback) {
                    errors.Add(rollback);
                }
            }
            // Rollback success is judged by fresh readbacks against the before images, not only by
            // what Restore and TryRestore returned.
            try { links &= connections.Matches(false); }
            catch (Exception err) { links = false; errors.Add(err); }
            try { stateExact &= state.MatchesBefore(); }
            catch (Exception err) { stateExact = false; errors.Add(err); }
            CommitStatus status = stateExact && links
                ? CommitStatus.RolledBack
                : CommitStatus.RollbackFailed;
            // A lone error is returned as is; otherwise the original failure comes first inside an
            // AggregateException.
            return new CommitResult(status, errors.Count == 1
                ? ex : new AggregateException(errors));
        }
    }
}
