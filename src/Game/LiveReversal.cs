/*
 * Plans and applies the in-place reversal of one sorter. TryPrepare snapshots the sorter's entity,
 * component, pose and animation, builds the swapped versions and the derived state, and returns an
 * object that Commit hands to the shared transaction runner. The interface methods then compare or
 * write through the selection's live pools, rechecking write authority and pool identity before
 * every write. ApplyPose writes the entity and pose rows and then moves the derived records, so
 * ApplyCargoPolicy only succeeds once the targets equal newTargets and the pose equals newPose.
 */
using UnityEngine;

namespace SorterReverser.Game;

internal sealed class LiveReversal : Core.IReversalState {
    /// <summary>
    /// TryPrepare multiplies the old body rotation by OutputRole to get the new output-end
    /// rotation. It multiplies the old output-end rotation by InverseOutputRole, the conjugate and
    /// so the inverse of this unit quaternion, to get the new body rotation.
    /// </summary>
    internal static readonly Quaternion OutputRole = new Quaternion(0f, 1f, 0f, 0f);
    internal static readonly Quaternion InverseOutputRole = new Quaternion(0f, -1f, 0f, 0f);
    private readonly SorterSelection selection;
    private readonly bool discard;
    private readonly System.Func<bool> canWrite;
    private readonly LiveDerivedState derived;
    /// <summary>
    /// The entity as prepared and as expected after the move; MatchesAfter overrides after's hash
    /// address and collider id with the values held by derived.
    /// </summary>
    private readonly EntityData before;
    private readonly EntityData after;
    private readonly InserterPose oldPose;
    private readonly InserterPose newPose;
    private readonly InserterComponent oldSorter;
    /// <summary>
    /// newTargets is oldSorter with only target fields swapped; newSorter adds the cargo policy, so
    /// it equals newTargets when discard is false.
    /// </summary>
    private readonly InserterComponent newTargets;
    private readonly InserterComponent newSorter;
    private readonly AnimData[] animations;
    private readonly AnimData oldAnim;
    private readonly AnimData newAnim;
    private bool cargoAttempted;

    private LiveReversal(
        SorterSelection selection,
        bool discard,
        System.Func<bool> canWrite,
        LiveDerivedState derived,
        EntityData before,
        EntityData after,
        InserterPose oldPose,
        InserterPose newPose,
        InserterComponent oldSorter) {
        this.selection = selection;
        this.discard = discard;
        this.canWrite = canWrite;
        this.derived = derived;
        this.before = before;
        this.after = after;
        this.oldPose = oldPose;
        this.newPose = newPose;
        this.oldSorter = oldSorter;

        // The ends swap: the old insert endpoint becomes the pickup, the old pick endpoint becomes
        // the drop, and careNeeds is taken from the new drop.
        newTargets = oldSorter;
        newTargets.pickTarget = selection.Insert.Port.Entity;
        newTargets.pickTargetTypedId = selection.Insert.TypedId;
        // PickupOffset makes a generator-to-generator pair use the new drop's generator id instead
        // of the endpoint offset.
        newTargets.pickOffset = SorterSelection.PickupOffset(selection.Insert, selection.Pick);
        newTargets.insertTarget =
            selection.Pick.Port.Entity;
        newTargets.insertTargetTypedId = selection.Pick.TypedId;
        newTargets.insertOffset = selection.Pick.Offset;
        newTargets.careNeeds =
            selection.Pick.CareNeeds;

        // The anim pool array is kept by reference so OwnsPools can tell if the factory replaces
        // it.
        animations = selection.Factory.entityAnimPool;
        oldAnim = animations[selection.EntityId];
        newAnim = oldAnim;
        newSorter = newTargets;
        // Discard zeroes every cargo and progress field. Without discard the held items stay on
        // the sorter, which TryPrepare only allows at a safe point.
        if (discard) {
            newSorter.itemId = 0;
            newSorter.itemCount = 0;
            newSorter.itemInc = 0;
            newSorter.stackCount = 0;
            newSorter.stage = 0;
            newSorter.time = 0;
        }
        // The animation always restarts at state 0 and time 0; bidirectional sorters also get a
        // prepare length of 0.
        newAnim.state = 0;
        newAnim.time = 0f;
        if (oldSorter.bidirectional) {
            newAnim.prepare_length = 0f;
        }
    }

    /// <summary>
    /// Hands the cargo and progress fields to the shared rule, passing the stage as an is-zero flag
    /// rather than its raw value.
    /// </summary>
    internal static bool IsReady(InserterComponent s)
        => SorterReverser.Core.VanillaRules.AtSafePoint(
            s.bidirectional, s.stage == 0, s.time, s.itemId, s.itemCount,
            s.itemInc, s.stackCount);

    internal static bool TryPrepare(SorterSelection choice,
                                    bool discard,
                                    System.Func<bool> canWrite,
                                    out LiveReversal state, out string reason) {
        state = null;
        // Write authority and an unchanged selection are required before any pool is read.
        if (!canWrite() || !choice.IsCurrent()) {
            reason = "selection changed"; return false;
        }
        PlanetFactory factory = choice.Factory;
        int sorterId = choice.EntityId;
        InserterComponent oldSorter = choice.System.inserterPool[choice.InserterId];
        // Without discard the sorter must be at a safe point. The uint cast makes negative stages
        // fail the > 3 test, so only stages 0 to 3 pass; for example, -1 becomes 4294967295.
        if ((!discard && !IsReady(oldSorter)) || (uint)oldSorter.stage > 3
            || !Endpoint.Has<AnimData>(factory.entityAnimPool, sorterId)) {
            reason = "sorter is not at a safe point"; return false;
        }

        EntityData oldEntity = factory.entityPool[sorterId];
        InserterPose oldPose = choice.System.inserterPosePool[choice.InserterId];
        // The body moves to the old output end. Its altitude is recomputed as the distance from
        // the origin, and its hash bits are recomputed for the new position.
        EntityData swapped = oldEntity;
        swapped.pos = oldPose.pos2;
        swapped.rot = oldPose.rot2 * InverseOutputRole;
        swapped.alt = swapped.pos.magnitude;
        swapped.simpleHash.InitHashBits(swapped.pos.x, swapped.pos.y, swapped.pos.z);
        // The pose takes the old body position and rotation for its output end; t1 and t2 come
        // from the swapped endpoints' pose types.
        InserterPose swappedPose = oldPose;
        swappedPose.pos2 = oldEntity.pos;
        swappedPose.rot2 = oldEntity.rot * OutputRole;
        swappedPose.t1 = choice.Insert.PoseType; swappedPose.t2 = choice.Pick.PoseType;
        LiveDerivedState derived;
        // Derived state is prepared from both snapshot pairs; on failure reason keeps the text it
        // set.
        if (!LiveDerivedState.TryPrepare(factory, sorterId, oldSorter,
                oldEntity, swapped, oldPose, swappedPose,
                out derived, out reason)
            || derived == null) {
            return false;
        }
        state = new LiveReversal(choice, discard, canWrite, derived,
            oldEntity, swapped, oldPose, swappedPose, oldSorter);
        return true;
    }

    /// <summary>
    /// Runs the shared transaction over the selection's connection plan with this object as the
    /// state to check and apply.
    /// </summary>
    internal Core.CommitResult Commit()
        => Core.ReversalTransaction.Run(selection.Connections, this);

    /// <summary>
    /// These refs index the live pool arrays on each access; OwnsPools confirms they are still the
    /// arrays captured at selection time.
    /// </summary>
    private ref EntityData Entity => ref selection.Factory.entityPool[selection.EntityId];
    private ref InserterComponent Sorter =>
        ref selection.System.inserterPool[selection.InserterId];
    private ref InserterPose Pose => ref selection.System.inserterPosePool[selection.InserterId];
    private ref AnimData Animation => ref animations[selection.EntityId];

    private bool OwnsPools() =>
        selection.MatchesIdentity() && selection.Factory.entityAnimPool == animations;
    /// <summary>
    /// True only when every snapshot, including the derived state, still holds exactly.
    /// </summary>
    public bool MatchesBefore() =>
        OwnsPools() && selection.IsCurrent() && Entity.Equals(before)
        && Sorter.Equals(oldSorter) && Pose.Equals(oldPose)
        && Animation.Equals(oldAnim) && derived.MatchesBefore();

    /// <summary>
    /// Targets go through the game's setters, then offsets and careNeeds are copied. The readback
    /// compares the whole component, so any change to cargo or other fields since preparation also
    /// fails it.
    /// </summary>
    public void ApplyTargets() {
        if (!canWrite() || !OwnsPools()) {
            throw new System.InvalidOperationException("reversal lost write authority");
        }
        ref InserterComponent sorter = ref Sorter;
        sorter.SetInsertTarget(newTargets.insertTarget, selection.Factory.entityPool);
        sorter.SetPickTarget(newTargets.pickTarget, selection.Factory.entityPool);
        sorter.insertOffset = newTargets.insertOffset;
        sorter.pickOffset = newTargets.pickOffset;
        sorter.careNeeds = newTargets.careNeeds;
        if (!sorter.Equals(newTargets)) {
            throw new System.InvalidOperationException("native target readback failed");
        }
    }

    /// <summary>
    /// Writes the moved entity row and the swapped pose row, then moves the derived records, which
    /// require both rows in their after form.
    /// </summary>
    public void ApplyPose() {
        if (!canWrite() || !OwnsPools()) {
            throw new System.InvalidOperationException("reversal lost write authority");
        }
        Entity = after;
        Pose = newPose;
        derived.Apply();
    }

    /// <summary>
    /// Requires the reversed state: connections in their reversed form, endpoints unchanged,
    /// targets applied, animation not yet touched, and derived state and pose already in their
    /// after form.
    /// </summary>
    public void ApplyCargoPolicy() {
        if (!canWrite() || !OwnsPools()
            || !selection.Connections.Matches(true)
            || !selection.SameEndpoints()
            || !Sorter.Equals(newTargets) || !Animation.Equals(oldAnim)
            || !Pose.Equals(newPose)
            || !derived.MatchesAfter()) {
            throw new System.InvalidOperationException("new state changed before cargo and rendering commit");
        }
        cargoAttempted = true;
        // Cargo is written only when discarding; the animation reset always happens, and derived
        // then refreshes.
        if (discard) WriteCargo(ref Sorter, newSorter);
        WriteAnimation(ref Animation, newAnim);
        derived.Refresh();
    }

    /// <summary>
    /// The hash address and collider id are assigned during the move, so the expected entity takes
    /// them from derived instead of the prepared snapshot.
    /// </summary>
    public bool MatchesAfter() {
        EntityData expectedEntity = after;
        expectedEntity.hashAddress = derived.AfterHashAddress;
        expectedEntity.colliderId = derived.AfterColliderId;
        return canWrite() && OwnsPools()
            && Entity.Equals(expectedEntity) && Pose.Equals(newPose)
            && Sorter.Equals(newSorter) && Animation.Equals(newAnim)
            && selection.SameEndpoints() && derived.MatchesAfter();
    }

    /// <summary>
    /// Undoes this class's own writes newest first; the derived records come last because their
    /// restore needs the entity and pose rows back. Nothing is written once the pools or the
    /// sorter's identity changed, and the answer is a fresh MatchesBefore.
    /// </summary>
    public bool TryRestore() {
        if (!OwnsPools()) return false;
        ref InserterComponent sorter = ref Sorter;
        if (cargoAttempted) {
            WriteAnimation(ref Animation, oldAnim);
            WriteCargo(ref sorter, oldSorter);
        }
        sorter.pickTarget = oldSorter.pickTarget; sorter.pickTargetTypedId = oldSorter.pickTargetTypedId;
        sorter.pickOffset = oldSorter.pickOffset; sorter.insertTarget = oldSorter.insertTarget;
        sorter.insertTargetTypedId = oldSorter.insertTargetTypedId;
        sorter.insertOffset = oldSorter.insertOffset; sorter.careNeeds = oldSorter.careNeeds;
        Entity = before;
        Pose = oldPose;
        bool derivedRestored = derived.Restore();
        return derivedRestored && MatchesBefore();
    }

    /// <summary>
    /// Copies only cargo and progress fields, leaving the targets written by ApplyTargets intact.
    /// </summary>
    private static void WriteCargo(ref InserterComponent target,
                                   InserterComponent value) {
        target.itemId = value.itemId; target.itemCount = value.itemCount;
        target.itemInc = value.itemInc; target.stackCount = value.stackCount;
        target.stage = value.stage; target.time = value.time;
    }
    /// <summary>
    /// Copies only the three fields that the constructor resets.
    /// </summary>
    private static void WriteAnimation(ref AnimData target, AnimData value) {
        target.state = value.state; target.time = value.time;
        target.prepare_length = value.prepare_length;
    }
}
