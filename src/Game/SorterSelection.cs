/*
 * Reads one sorter with its pick and insert endpoints and keeps snapshots so later code can tell
 * whether anything changed. TryRead checks the factory system, entity, component and pose, and
 * builds the connection plan. It then reads both endpoints and requires the native targets to
 * agree with them and any generator pair to share a fuel type. MatchesIdentity and SameEndpoints
 * hold on either side of a reversal, while IsCurrent also checks position, pose, offsets and
 * targets against the original state.
 */
using System;
using Core = SorterReverser.Core;

namespace SorterReverser.Game;

internal sealed class SorterSelection {
    internal readonly PlanetFactory Factory;
    internal readonly FactorySystem System;
    internal readonly int EntityId, InserterId;
    internal readonly Core.ConnectionPlan Connections;
    internal readonly Endpoint Pick, Insert;
    /// <summary>
    /// Pool arrays are captured by reference so a replaced pool shows up as a change.
    /// </summary>
    private readonly int[] connections;
    private readonly EntityData[] entities;
    private readonly InserterComponent[] sorters;
    private readonly InserterPose[] poses;
    private readonly EntityData entity;
    private readonly InserterPose pose;
    /// <summary>
    /// Kept so SameEndpoints rereads endpoints the same way TryRead did.
    /// </summary>
    private readonly Func<int, PrefabDesc> resolveModel;
    private readonly short pickOffset, insertOffset;

    private SorterSelection(PlanetFactory factory, FactorySystem system,
        EntityData entity, InserterComponent sorter, InserterPose pose,
        Core.ConnectionPlan graph, Endpoint pick, Endpoint insert,
        Func<int, PrefabDesc> resolveModel) {
        Factory = factory; System = system;
        EntityId = entity.id; InserterId = sorter.id;
        this.entity = entity; this.pose = pose;
        this.resolveModel = resolveModel;
        Connections = graph; Pick = pick; Insert = insert;
        pickOffset = sorter.pickOffset; insertOffset = sorter.insertOffset;
        connections = factory.entityConnPool; entities = factory.entityPool;
        sorters = system.inserterPool; poses = system.inserterPosePool;
    }

    internal static bool TryRead(PlanetFactory factory, int sorterId,
        Func<int, PrefabDesc> resolveModel,
        out SorterSelection selection, out string reason) {
        selection = null;
        FactorySystem system = factory.factorySystem;
        if (system == null || system.factory != factory
            || system.planet != factory.planet
            || !Endpoint.IsLive(factory, sorterId)
            || factory.entityConnPool == null) {
            reason = "factory or sorter is missing"; return false;
        }
        EntityData sorterEntity = factory.entityPool[sorterId];
        if (!Endpoint.Has(system.inserterPool, sorterEntity.inserterId)
            || !Endpoint.Has(system.inserterPosePool, sorterEntity.inserterId)) {
            reason = "sorter component is missing"; return false;
        }
        InserterComponent sorter = system.inserterPool[sorterEntity.inserterId];
        InserterPose sorterPose = system.inserterPosePool[sorterEntity.inserterId];
        // Entity and component must point at each other and both positions must be finite. The two
        // ends must be at least 0.01 apart (squared 0.0001), and both rotations must have
        // near-unit length.
        if (sorter.id != sorterEntity.inserterId || sorter.entityId != sorterId
            || !Endpoint.IsFinite(sorterEntity.pos)
            || !Endpoint.IsFinite(sorterPose.pos2)
            || (sorterPose.pos2 - sorterEntity.pos).sqrMagnitude < 0.0001f
            || !UnitRotation(sorterEntity.rot) || !UnitRotation(sorterPose.rot2)) {
            reason = "sorter identity or geometry is invalid"; return false;
        }
        // The plan comes from the factory's connection table for this sorter; its Pick and Insert
        // ports are then read with the sorter's own offsets.
        if (!Core.ConnectionPlan.TryCreate(new Core.ArrayConnections(factory.entityConnPool),
                sorterId, out Core.ConnectionPlan graph, out Core.GraphError graphError)
            || graph == null) {
            reason = $"connection table: {graphError}"; return false;
        }
        Endpoint pick;
        if (!Endpoint.TryRead(factory, graph.Pick, sorter.pickOffset,
                resolveModel, out pick, out reason)) {
            reason = $"pick {graph.Pick}: {reason}"; return false;
        }
        Endpoint insert;
        if (!Endpoint.TryRead(factory, graph.Insert, sorter.insertOffset,
                resolveModel, out insert, out reason)) {
            reason = $"insert {graph.Insert}: {reason}"; return false;
        }
        // When TargetsMatch fails, AllowsSwap is skipped, so the generic message is used if reason
        // is still empty.
        if (!TargetsMatch(sorter, sorterPose, pick, insert)
            || !AllowsSwap(factory, pick, insert, out reason)) {
            if (reason.Length == 0) reason = "native sorter targets do not match its connections";
            return false;
        }
        selection = new SorterSelection(factory, system, sorterEntity, sorter,
            sorterPose, graph, pick, insert, resolveModel); reason = string.Empty;
        return true;
    }

    /// <summary>
    /// The sorter and both endpoint entities count as part of this selection.
    /// </summary>
    internal bool Owns(int id) =>
        id == EntityId || id == Pick.Port.Entity || id == Insert.Port.Entity;

    internal bool SamePools()
        => Factory.factorySystem == System && Factory.entityConnPool == connections
           && Factory.entityPool == entities
           && System.factory == Factory && System.planet == Factory.planet
           && System.inserterPool == sorters
           && System.inserterPosePool == poses;

    /// <summary>
    /// Compares slots, model and power consumer id but not position, so this still holds after the
    /// move.
    /// </summary>
    internal bool MatchesIdentity() {
        if (!SamePools()) return false;
        ref EntityData e = ref entities[EntityId];
        ref InserterComponent s = ref sorters[InserterId];
        return e.id == EntityId && e.inserterId == InserterId
               && s.id == InserterId && s.entityId == EntityId
               && e.protoId == entity.protoId && e.modelIndex == entity.modelIndex
               && e.modelId == entity.modelId && s.pcId == entity.powerConId;
    }

    /// <summary>
    /// Full pre-move check: identity, connections in original form, position, rotation, pose,
    /// offsets, targets and endpoints.
    /// </summary>
    internal bool IsCurrent() {
        if (!MatchesIdentity() || !Connections.Matches(false)) return false;
        ref EntityData e = ref entities[EntityId];
        ref InserterComponent s = ref sorters[InserterId];
        return e.pos.Equals(entity.pos) && e.rot.Equals(entity.rot)
            && poses[InserterId].Equals(pose)
            && s.pickOffset == pickOffset && s.insertOffset == insertOffset
            && TargetsMatch(s, poses[InserterId], Pick, Insert)
            && SameEndpoints();
    }

    /// <summary>
    /// Rereads both endpoints with their stored offsets and requires them to equal the originals
    /// and still allow the swap; the sorter is not consulted.
    /// </summary>
    internal bool SameEndpoints() =>
        Endpoint.TryRead(Factory, Pick.Port, Pick.Offset,
            resolveModel, out Endpoint pick, out _)
        && Endpoint.TryRead(Factory, Insert.Port, Insert.Offset,
            resolveModel, out Endpoint insert, out _)
        && Pick.SameAs(pick) && Insert.SameAs(insert)
        && AllowsSwap(Factory, pick, insert, out _);

    /// <summary>
    /// Between two generators the pickup offset is the output generator's id, and the checked cast
    /// throws if that id exceeds the short range. Otherwise the pickup's own offset is used; for
    /// example, generators 3 and 7 with 7 as output give 7.
    /// </summary>
    internal static short PickupOffset(Endpoint pickup, Endpoint output) {
        if (pickup.GeneratorId > 0 && output.GeneratorId > 0) {
            return checked((short)output.GeneratorId);
        }
        return pickup.Offset;
    }

    private static bool TargetsMatch(InserterComponent s, InserterPose p,
                                     Endpoint pick, Endpoint insert) =>
        s.pickTarget == pick.Port.Entity && s.insertTarget == insert.Port.Entity
        && s.pickTargetTypedId == pick.TypedId && s.insertTargetTypedId == insert.TypedId
        && s.careNeeds == insert.CareNeeds
        && p.t1 == pick.PoseType && p.t2 == insert.PoseType
        && s.insertOffset == insert.Offset
        && insert.GeneratorId <= short.MaxValue
        && s.pickOffset == PickupOffset(pick, insert);

    /// <summary>
    /// Pairs without a generator always pass. Otherwise both must be generators with component ids
    /// in short range and fuel masks that share a bit: masks 1 and 3 pass, 1 and 2 fail.
    /// </summary>
    private static bool AllowsSwap(PlanetFactory factory, Endpoint pick,
                                   Endpoint insert, out string reason) {
        reason = string.Empty;
        if (pick.GeneratorId == 0 && insert.GeneratorId == 0) return true;
        if (pick.Type == EFactoryIOTargetType.FuelGenerator && insert.Type == EFactoryIOTargetType.FuelGenerator
            && pick.Component <= short.MaxValue
            && insert.Component <= short.MaxValue
            && (factory.powerSystem.genPool[pick.Component].fuelMask
                & factory.powerSystem.genPool[insert.Component].fuelMask) != 0) {
            return true;
        }
        reason = "a generator must be paired with a compatible fuel generator to reverse";
        return false;
    }

    /// <summary>
    /// The squared length must lie strictly between 0.99 and 1.01.
    /// </summary>
    private static bool UnitRotation(UnityEngine.Quaternion q) {
        float length = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return length > 0.99f && length < 1.01f;
    }
}
