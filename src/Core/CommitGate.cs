/*
 * A lock keeps commits and saves from overlapping. Any number of saves may run together, and a
 * commit starts only when none is running. A world whose commit failed is refused for saving until
 * another failed world replaces it.
 */
namespace SorterReverser.Core;

internal sealed class CommitGate {
    private readonly object sync = new object();
    private int saves;
    private bool committing;
    private object refusedWorld;

    internal bool BeginCommit() {
        lock (sync) {
            if (committing || saves != 0) return false;
            committing = true; return true;
        }
    }

    internal void EndCommit(object failedWorld = null) {
        lock (sync) {
            if (failedWorld != null) refusedWorld = failedWorld;
            committing = false;
        }
    }

    internal bool BeginSave(object world) {
        lock (sync) {
            if (committing || (world != null && world == refusedWorld)) return false;
            saves++; return true;
        }
    }

    internal void EndSave() {
        // Never goes below zero, so an unmatched EndSave is ignored.
        lock (sync) { if (saves > 0) saves--; }
    }
}
