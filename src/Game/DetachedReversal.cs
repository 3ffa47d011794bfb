using System;
using SorterReverser.Core;
using UnityEngine;

namespace SorterReverser.Game
{
    internal sealed class DetachedReversal : IReversalState
    {
        // Half-turn rotation that maps the output role onto the sorter body.
        private static readonly Quaternion OutputRole = new Quaternion(0f, 1f, 0f, 0f);
        private static readonly Quaternion InverseOutputRole = new Quaternion(0f, -1f, 0f, 0f);
        private readonly PlanetFactory factory;
        private readonly FactorySystem system;
        private readonly int sorterId;
        private readonly int inserterId;
        private readonly int[] table;
        private readonly EntityData[] entityPool;
        private readonly InserterComponent[] inserterPool;
        private readonly InserterPose[] posePool;
        private readonly EntityData oldEntity;
        private readonly EntityData nextEntity;
        private readonly InserterComponent oldInserter;
        private readonly InserterPose oldPose;
        private readonly InserterPose nextPose;
        private readonly Func<int, PrefabDesc> resolveModel;
        private readonly ReversalSettings settings;
        private readonly bool discardHeldCargo;
        private readonly AnimData[] animPool;
        private readonly AnimData oldAnimation;
        private bool attemptedDiscard;

        internal ConnectionPlan Connections { get; }
        internal Endpoint Pick { get; }
        internal Endpoint Insert { get; }

        internal static bool TryPrepare(
            PlanetFactory factory,
            int sorter,
            Func<int, PrefabDesc> resolveModel,
            out DetachedReversal plan,
            out string reason,
            ReversalSettings settings = null)
        {
            plan = null;
            bool discardCargo = settings != null && settings.DiscardHeldCargoOnReverse;
            // Only callers that already own explicit settings may switch to the
            // opt-in discard model. Null/default settings retain the vanilla
            // idle-only gate.
            if (!IsDetached(factory))
            {
                reason = "live factory writes are not enabled in this build";
                return false;
            }
            FactorySystem fs = factory.factorySystem;
            // Catch an inconsistent ownership graph before any of its internal
            // tables are trusted for target resolution and component writes.
            if (fs == null || fs.factory != factory || fs.planet != factory.planet ||
                !Endpoint.IsLive(factory, sorter) || factory.entityConnPool == null)
            {
                reason = "factory or sorter is missing";
                return false;
            }
            EntityData entity = factory.entityPool[sorter];
            int inserter = entity.inserterId;
            if (!Endpoint.Has(fs.inserterPool, inserter) ||
                !Endpoint.Has(fs.inserterPosePool, inserter))
            {
                reason = "sorter component is missing";
                return false;
            }
            InserterComponent component = fs.inserterPool[inserter];
            InserterPose pose = fs.inserterPosePool[inserter];
            if (component.id != inserter || component.entityId != sorter ||
                entity.modelId != 0 || entity.colliderId != 0 ||
                entity.mmblockId != 0 || entity.powerConId != 0 ||
                component.pcId != 0 || entity.audioId != 0 ||
                entity.warningId != 0 || entity.hashAddress != 0 ||
                !Endpoint.IsFinite(entity.pos) || !Endpoint.IsFinite(pose.pos2) ||
                (pose.pos2 - entity.pos).sqrMagnitude < 0.0001f ||
                !ValidRotation(entity.rot) || !ValidRotation(pose.rot2))
            {
                reason = "sorter identity, detached state or pose is invalid";
                return false;
            }
            if (!discardCargo && !VanillaRules.AtSafePoint(
                    component.bidirectional,
                    component.stage == EInserterStage.Picking,
                    component.time,
                    component.itemId,
                    component.itemCount,
                    component.itemInc,
                    component.stackCount))
            {
                reason = "sorter still carries cargo or has not returned";
                return false;
            }
            if (discardCargo)
            {
                if (!Endpoint.Has(factory.entityAnimPool, sorter) ||
                    ((int)component.stage) < 0 || ((int)component.stage) > 3)
                {
                    reason = "sorter animation pool or stage is invalid";
                    return false;
                }
            }
            ConnectionPlan graph;
            GraphError error;
            if (!ConnectionPlan.TryCreate(
                    new ArrayConnections(factory.entityConnPool),
                    sorter,
                    out graph, out error) || graph == null)
            {
                reason = string.Format("connection table: {0}", error);
                return false;
            }
            Endpoint pickTarget;
            if (!Endpoint.TryRead(factory, graph.Pick, component.pickOffset,
                    resolveModel, out pickTarget, out reason))
            {
                reason = string.Format("pick {0}: {1}", graph.Pick, reason);
                return false;
            }
            Endpoint insertTarget;
            if (!Endpoint.TryRead(factory, graph.Insert, component.insertOffset,
                    resolveModel, out insertTarget, out reason))
            {
                reason = string.Format("insert {0}: {1}", graph.Insert, reason);
                return false;
            }
            if (component.pickTarget != pickTarget.Port.Entity ||
                component.insertTarget != insertTarget.Port.Entity ||
                component.pickTargetTypedId != pickTarget.TypedId ||
                component.insertTargetTypedId != insertTarget.TypedId ||
                component.careNeeds != insertTarget.CareNeeds ||
                pose.t1 != pickTarget.PoseType || pose.t2 != insertTarget.PoseType)
            {
                reason = "connections disagree with native targets, target types, needs or pose flags";
                return false;
            }

            plan = new DetachedReversal(
                factory, fs, graph, pickTarget, insertTarget, resolveModel,
                settings, discardCargo);
            reason = string.Empty;
            return true;
        }

        private static bool IsDetached(PlanetFactory factory)
        {
            PlanetData planet = factory.planet;
            // Exact detached contract for the current game: an unloaded planet
            // whose factory has no physics, game data, hash, power or block
            // container systems attached.
            return planet != null && !planet.factoryLoaded &&
                   planet.physics == null &&
                   planet.factory == factory &&
                   factory.gameData == null &&
                   factory.hashSystemStatic == null &&
                   factory.powerSystem == null &&
                   factory.blockContainer == null;
        }

        private static bool ValidRotation(Quaternion q)
        {
            float magnitude = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return magnitude > 0.99f && magnitude < 1.01f;
        }

        private DetachedReversal(
            PlanetFactory factory,
            FactorySystem system,
            ConnectionPlan graph,
            Endpoint pick,
            Endpoint insert,
            Func<int, PrefabDesc> resolveModel,
            ReversalSettings settings,
            bool discardHeldCargo)
        {
            this.factory = factory;
            this.system = system;
            this.resolveModel = resolveModel;
            this.settings = settings;
            this.discardHeldCargo = discardHeldCargo;
            Connections = graph;
            Pick = pick;
            Insert = insert;
            sorterId = graph.Sorter;
            table = factory.entityConnPool;
            entityPool = factory.entityPool;
            inserterPool = system.inserterPool;
            posePool = system.inserterPosePool;
            oldEntity = entityPool[sorterId];
            inserterId = oldEntity.inserterId;
            oldInserter = inserterPool[inserterId];
            oldPose = posePool[inserterId];
            if (discardHeldCargo)
            {
                // Snapshot the animation state so the rollback can restore it
                // together with the payload.
                animPool = factory.entityAnimPool;
                oldAnimation = animPool[sorterId];
            }
            nextEntity = oldEntity;
            nextEntity.pos = oldPose.pos2;
            nextEntity.rot = oldPose.rot2 * InverseOutputRole;
            nextEntity.alt = nextEntity.pos.magnitude;
            nextEntity.simpleHash.InitHashBits(
                nextEntity.pos.x, nextEntity.pos.y, nextEntity.pos.z);
            nextPose = oldPose;
            nextPose.pos2 = oldEntity.pos;
            nextPose.rot2 = oldEntity.rot * OutputRole;
            nextPose.t1 = insert.PoseType;
            nextPose.t2 = pick.PoseType;
        }

        internal CommitResult Commit()
        {
            // Preparation and UI display can be separated by a simulation tick
            // or a modal dialog. Revalidate immediately before the first write.
            if (!CargoModeIsCurrent())
            {
                return new CommitResult(CommitStatus.Stale, null);
            }
            return ReversalTransaction.Run(Connections, this);
        }

        private bool CargoModeIsCurrent()
        {
            bool currentMode = settings != null && settings.DiscardHeldCargoOnReverse;
            return currentMode == discardHeldCargo;
        }

        private bool SamePools()
        {
            return IsDetached(factory) && factory.factorySystem == system &&
                   system.factory == factory && system.planet == factory.planet &&
                   factory.entityConnPool == table &&
                   factory.entityPool == entityPool &&
                   system.inserterPool == inserterPool &&
                   system.inserterPosePool == posePool &&
                   (animPool == null || factory.entityAnimPool == animPool);
        }

        public bool MatchesBefore()
        {
            return SamePools() &&
                   entityPool[sorterId].Equals(oldEntity) &&
                   inserterPool[inserterId].Equals(oldInserter) &&
                   posePool[inserterId].Equals(oldPose) &&
                   (animPool == null || animPool[sorterId].Equals(oldAnimation)) &&
                   SameEndpoints();
        }

        public void ApplyTargets()
        {
            // Do not edit native comm arrays directly; go through the native
            // target setters.
            system.SetInserterInsertTarget(
                inserterId, Pick.Port.Entity, Pick.Offset);
            system.SetInserterPickTarget(
                inserterId, Insert.Port.Entity, Insert.Offset);
            InserterComponent targeted = system.inserterPool[inserterId];
            InserterPose posed = system.inserterPosePool[inserterId];
            if (!targeted.Equals(ExpectedTargets()) ||
                posed.t1 != nextPose.t1 || posed.t2 != nextPose.t2)
            {
                throw new InvalidOperationException(
                    "Native target setters did not retain the expected endpoint state.");
            }
        }

        public void ApplyPose()
        {
            ref EntityData entity = ref factory.entityPool[sorterId];
            entity.pos = nextEntity.pos;
            entity.rot = nextEntity.rot;
            entity.alt = nextEntity.alt;
            entity.simpleHash = nextEntity.simpleHash;
            ref InserterPose pose = ref system.inserterPosePool[inserterId];
            pose.pos2 = nextPose.pos2;
            pose.rot2 = nextPose.rot2;
        }

        public void ApplyCargoPolicy()
        {
            if (animPool == null)
            {
                return;
            }
            if (!CargoModeIsCurrent() || !SamePools() ||
                !Connections.Matches(reversed: true) ||
                !entityPool[sorterId].Equals(nextEntity) ||
                !posePool[inserterId].Equals(nextPose) ||
                !animPool[sorterId].Equals(oldAnimation) ||
                !inserterPool[inserterId].Equals(ExpectedTargets()))
            {
                throw new InvalidOperationException(
                    "Cargo state or mode changed before discard.");
            }
            attemptedDiscard = true;
            // Empty the hand and reset the animation lifecycle.
            ref InserterComponent idle = ref inserterPool[inserterId];
            ResetHand(ref idle);
            ref AnimData animation = ref animPool[sorterId];
            animation.state = 0u;
            animation.time = 0f;
            if (idle.bidirectional)
            {
                animation.prepare_length = 0f;
            }
        }

        public bool MatchesAfter()
        {
            InserterComponent expectedComponent = ExpectedTargets();
            if (discardHeldCargo)
            {
                ResetHand(ref expectedComponent);
            }
            return CargoModeIsCurrent() && SamePools() &&
                   entityPool[sorterId].Equals(nextEntity) &&
                   inserterPool[inserterId].Equals(expectedComponent) &&
                   posePool[inserterId].Equals(nextPose) &&
                   (animPool == null ||
                    animPool[sorterId].Equals(ExpectedAnimation())) &&
                   SameEndpoints();
        }

        // Rollback is for this reversal's own writes only, including the
        // discard path. If the pools or the sorter identity changed, it
        // refuses without rewriting anything.
        public bool TryRestore()
        {
            if (!SamePools() ||
                entityPool[sorterId].id != sorterId ||
                inserterPool[inserterId].id != inserterId ||
                entityPool[sorterId].inserterId != inserterId ||
                inserterPool[inserterId].entityId != sorterId)
            {
                return false;
            }
            ref EntityData entity = ref factory.entityPool[sorterId];
            entity.pos = oldEntity.pos;
            entity.rot = oldEntity.rot;
            entity.alt = oldEntity.alt;
            entity.simpleHash = oldEntity.simpleHash;
            ref InserterPose pose = ref system.inserterPosePool[inserterId];
            pose = oldPose;
            ref InserterComponent target = ref system.inserterPool[inserterId];
            target.insertTarget = oldInserter.insertTarget;
            target.insertTargetTypedId = oldInserter.insertTargetTypedId;
            target.insertOffset = oldInserter.insertOffset;
            target.pickTarget = oldInserter.pickTarget;
            target.pickTargetTypedId = oldInserter.pickTargetTypedId;
            target.pickOffset = oldInserter.pickOffset;
            target.careNeeds = oldInserter.careNeeds;
            if (attemptedDiscard && animPool != null)
            {
                target.itemId = oldInserter.itemId;
                target.itemCount = oldInserter.itemCount;
                target.itemInc = oldInserter.itemInc;
                target.stackCount = oldInserter.stackCount;
                target.stage = oldInserter.stage;
                target.time = oldInserter.time;
                // Restore the animation state too.
                ref AnimData animation = ref animPool[sorterId];
                animation.state = oldAnimation.state;
                animation.time = oldAnimation.time;
                if (oldInserter.bidirectional)
                {
                    animation.prepare_length = oldAnimation.prepare_length;
                }
                attemptedDiscard = false;
            }
            return MatchesBefore();
        }

        private static void ResetHand(ref InserterComponent sorter)
        {
            sorter.itemId = 0;
            sorter.itemCount = 0;
            sorter.itemInc = 0;
            sorter.stackCount = 0;
            sorter.stage = EInserterStage.Picking;
            sorter.time = 0;
        }

        private AnimData ExpectedAnimation()
        {
            AnimData animation = oldAnimation;
            animation.state = 0u;
            animation.time = 0f;
            if (oldInserter.bidirectional)
            {
                animation.prepare_length = 0f;
            }
            return animation;
        }

        private InserterComponent ExpectedTargets()
        {
            InserterComponent expected = oldInserter;
            expected.pickTarget = Insert.Port.Entity;
            expected.pickTargetTypedId = Insert.TypedId;
            expected.pickOffset = Insert.Offset;
            expected.insertTarget = Pick.Port.Entity;
            expected.insertTargetTypedId = Pick.TypedId;
            expected.insertOffset = Pick.Offset;
            expected.careNeeds = Pick.CareNeeds;
            return expected;
        }

        private bool SameEndpoints()
        {
            Endpoint pick;
            Endpoint insert;
            string diagnostic;
            return Endpoint.TryRead(factory, Pick.Port, Pick.Offset,
                       resolveModel, out pick, out diagnostic) &&
                   Endpoint.TryRead(factory, Insert.Port, Insert.Offset,
                       resolveModel, out insert, out diagnostic) &&
                   Pick.SameAs(pick) && Insert.SameAs(insert);
        }
    }
}
