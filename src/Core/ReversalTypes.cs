/*
 * Shared result codes and the seams the reversal works through: a flat integer connection table
 * and the non-connection state, which Run checks, applies in order, verifies and restores.
 */
namespace SorterReverser.Core;

internal enum CommitStatus { Reversed, Stale, RolledBack,
    RollbackFailed }

internal enum GraphError
{
    None, InvalidSorter, InvalidPick, InvalidInsert,
    SameEndpoint, PickBacklink, InsertBacklink
}

internal interface IConnectionTable
{
    int Length { get; }
    int Read(int index);
    void Write(int index, int value);
}

internal interface IReversalState
{
    bool MatchesBefore();
    void ApplyTargets();
    void ApplyPose();
    void ApplyCargoPolicy();
    bool MatchesAfter();
    bool TryRestore();
}
