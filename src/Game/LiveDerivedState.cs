/*
 * Moves every record that follows a running sorter when its two ends swap, and can put each one
 * back: the static spatial hash slot, the power consumer, the point-selection collider, the sign,
 * an optional warning marker, the GPU instance row and the power-consumer display disk. TryPrepare
 * reads all of them without writing, checks each against the exact live value, and computes each
 * after form. Apply then writes the logic-side records, Refresh writes the two render allocations,
 * and Restore undoes only the domains that were attempted. Each check compares the pool arrays
 * captured at preparation by reference and the values by exact equality, so any reallocation or
 * outside edit fails it. StaticHashMove holds the bucket-to-bucket move inside the static hash,
 * including a one-off growth of its arrays.
 */
using BepInEx.Logging;
using System;
using UnityEngine;

namespace SorterReverser.Game
{
    /// <summary>
    /// The derived records of one prepared running sorter move, changed as one unit.
    ///
    /// This bundle owns the sorter's static hash, network-power load/coverage,
    /// physics collider, point-selection sign/warning and powered-consumer
    /// display.
    ///
    /// Restore visits every member and succeeds only when the exact before form
    /// is back: a skipped member is reported failed rather than being allowed to
    /// strand the rest of the tick.
    /// </summary>
    internal sealed class LiveDerivedState
    {
        private readonly PlanetFactory factory;
        private readonly PlanetData planet;
        private readonly FactoryModel factoryModel;
        /// <summary>
        /// Captured pool arrays are later compared by reference, so a pool that the game replaces
        /// after preparation is detected rather than written.
        /// </summary>
        private readonly EntityData[] entities;
        private readonly InserterPose[] poses;
        private readonly EntityData before;
        private readonly EntityData after;
        private readonly InserterPose beforePose;
        private readonly InserterPose afterPose;
        private readonly StaticHashMove hash;
        private readonly PowerSystem powerSystem;
        private readonly PowerRelocation power;
        private readonly PlanetPhysics physics;
        private readonly ColliderContainer colliderChunk;
        private readonly ColliderData[] colliderPool;
        private readonly ColliderData beforeCollider;
        private readonly ColliderData afterCollider;
        /// <summary>
        /// Snapshot of the physics dirty flag taken at construction; Restore combines it with what
        /// it observes so the flag never ends up cleaner than it was before Apply.
        /// </summary>
        private readonly bool beforeColliderDirty;
        private readonly SignData[] signs;
        private readonly SignData beforeSign;
        private readonly SignData afterSign;
        private readonly WarningSystem warningSystem;
        private readonly WarningData[] warnings;
        private readonly WarningData beforeWarning;
        private readonly WarningData afterWarning;
        private readonly GPUInstancingManager manager;
        private readonly InserterRenderer renderer;
        /// <summary>
        /// Instance rows and end poses of the renderer, captured so OwnsModel can tell whether
        /// either pool was replaced.
        /// </summary>
        private readonly GPUOBJECT[] modelRoots;
        private readonly ADDPOSE[] modelEnds;
        private readonly PowerSystemRenderer powerRenderer;
        /// <summary>
        /// Display array and the GPU buffer it is uploaded to; both must still be the renderer's
        /// own for any disk read or write.
        /// </summary>
        private readonly PowerDiskRD[] disks;
        private readonly ComputeBuffer diskBuffer;
        private readonly PowerDiskRD beforeDisk;
        private readonly PowerDiskRD afterDisk;

        // Attempted flags make rollback replay an exact domain-local assignment.
        // A gate failure before an attempt cannot guess that external objects were untouched.
        private bool colliderChanged;
        private bool signAttempted;
        private bool warningAttempted;
        private bool modelAttempted;
        private bool powerRenderAttempted;
        /// <summary>
        /// Set only at the end of Refresh; MatchesAfter uses it to decide whether the render rows
        /// should still be in their before form or already in their after form.
        /// </summary>
        private bool refreshed;

        /// <summary>
        /// Only TryPrepare constructs this, after every value has been checked; the constructor
        /// reads the live pool references so later checks compare against exactly these arrays.
        /// </summary>
        private LiveDerivedState(
            PlanetFactory factory,
            PlanetData planet,
            FactoryModel factoryModel,
            EntityData before,
            EntityData after,
            InserterPose beforePose,
            InserterPose afterPose,
            StaticHashMove hash,
            PowerSystem powerSystem,
            PowerRelocation power,
            PlanetPhysics physics,
            ColliderContainer colliderChunk,
            ColliderData beforeCollider,
            ColliderData afterCollider,
            SignData beforeSign,
            SignData afterSign,
            WarningSystem warningSystem,
            WarningData beforeWarning,
            WarningData afterWarning,
            GPUInstancingManager manager,
            InserterRenderer renderer,
            PowerSystemRenderer powerRenderer,
            PowerDiskRD beforeDisk,
            PowerDiskRD afterDisk)
        {
            this.factory = factory;
            this.planet = planet;
            this.factoryModel = factoryModel;
            entities = factory.entityPool;
            poses = factory.factorySystem.inserterPosePool;
            this.before = before;
            this.after = after;
            this.beforePose = beforePose;
            this.afterPose = afterPose;
            this.hash = hash;
            this.powerSystem = powerSystem;
            this.power = power;
            this.physics = physics;
            this.colliderChunk = colliderChunk;
            colliderPool = colliderChunk.colliderPool;
            beforeColliderDirty = physics.isPlanetPhysicsColliderDirty;
            this.beforeCollider = beforeCollider;
            this.afterCollider = afterCollider;
            signs = factory.entitySignPool;
            this.beforeSign = beforeSign;
            this.afterSign = afterSign;
            this.warningSystem = warningSystem;
            // Null when the sorter has no warning, and that null then means "no warning member" in
            // Apply, MatchesWarning and Restore.
            warnings = warningSystem?.warningPool;
            this.beforeWarning = beforeWarning;
            this.afterWarning = afterWarning;
            this.manager = manager;
            this.renderer = renderer;
            this.powerRenderer = powerRenderer;
            modelRoots = renderer.instPool;
            modelEnds = renderer.pose2Pool;
            disks = powerRenderer.consumerArr;
            diskBuffer = powerRenderer.consumerBuffer;
            this.beforeDisk = beforeDisk;
            this.afterDisk = afterDisk;
        }

        /// <summary>
        /// Bucket and slot the sorter's hash entry holds after the move; Apply writes it into the
        /// entity's hashAddress and MatchesAfter expects it there.
        /// </summary>
        internal int AfterHashAddress => hash.AfterAddress;
        /// <summary>
        /// The collider keeps its id through the move; only the data stored in that slot is
        /// rewritten.
        /// </summary>
        internal int AfterColliderId => before.colliderId;

        /// <summary>
        /// Validates the current host, exact local display owners and every
        /// prepared member without writing.
        /// </summary>
        internal static bool TryPrepare(
            PlanetFactory factory,
            int sorterId,
            InserterComponent sorter,
            EntityData before,
            EntityData after,
            InserterPose beforePose,
            InserterPose afterPose,
            out LiveDerivedState state,
            out string reason)
        {
            // Reason is reassigned before each group of checks, so a false return carries the
            // description of the last group reached.
            state = null;
            reason = "sorter display or factory is no longer local and loaded";
            PlanetData planet = factory.planet;
            FactoryModel factoryModel = planet?.factoryModel;
            // The factory must be the loaded factory of the local planet, with its model and
            // factory system pointing back at it, and the sorter must have a live entity, a sign
            // row, an inserter row and a pose row.
            if (planet == null || !planet.factoryLoaded || !ReferenceEquals(planet.factory, factory) ||
                !ReferenceEquals(GameMain.localPlanet, planet) || factoryModel == null ||
                !ReferenceEquals(factoryModel.planet, planet) || factory.factorySystem == null ||
                !ReferenceEquals(factory.factorySystem.factory, factory) || !Endpoint.IsLive(factory, sorterId) ||
                !Endpoint.Has(factory.entitySignPool, sorterId) ||
                !Endpoint.Has(factory.factorySystem.inserterPool, before.inserterId) ||
                !Endpoint.Has(factory.factorySystem.inserterPosePool, before.inserterId))
            {
                return false;
            }

            reason = "sorter identity or stock prefab is not supported";
            // Grade is derived from the proto id: a protoId of 2012 gives grade 2, which must then
            // equal sorter.grade and the prefab grade, and selects model index 42 (40 + grade) or
            // 483 for grade 4.
            int grade = before.protoId - 2010;
            // Besides identity and exact pool equality, the after state must swap the ends
            // exactly: after.pos equals the old end position and the new end equals the old base,
            // and each new rotation is the opposite end's rotation turned a half turn about the
            // local up axis. The sorter id must fit in 24 bits.
            if (grade < 1 || grade > 4 || sorter.grade != grade || sorter.id != before.inserterId ||
                sorter.entityId != sorterId || (uint)sorterId > 0xFFFFFFu ||
                !factory.factorySystem.inserterPool[sorter.id].Equals(sorter) || before.id != sorterId ||
                !factory.entityPool[sorterId].Equals(before) ||
                !factory.factorySystem.inserterPosePool[sorter.id].Equals(beforePose) ||
                before.modelIndex != (grade == 4 ? 483 : 40 + grade) || before.modelId <= 0 ||
                before.colliderId <= 0 || before.mmblockId != 0 || before.audioId != 0 ||
                !Endpoint.IsFinite(before.pos) || !Endpoint.IsFinite(beforePose.pos2) || !IsUnit(before.rot) ||
                !IsUnit(beforePose.rot2) || !IsUnit(after.rot) || !IsUnit(afterPose.rot2) ||
                !after.pos.Equals(beforePose.pos2) || !afterPose.pos2.Equals(before.pos) ||
                !SameRotation(after.rot, beforePose.rot2 * LiveReversal.InverseOutputRole, 0.000001f) ||
                !SameRotation(afterPose.rot2, before.rot * LiveReversal.OutputRole, 0.000001f))
            {
                return false;
            }

            // Only the position, rotation, altitude and hash bits move with the
            // body. Any other drift is outside the exact inverse we prepared.
            EntityData entityExpectation = after;
            // Copying the four allowed fields from before onto after means any other field that
            // differs between after and before fails the equality below.
            entityExpectation.pos = before.pos;
            entityExpectation.rot = before.rot;
            entityExpectation.alt = before.alt;
            entityExpectation.simpleHash = before.simpleHash;
            if (!entityExpectation.Equals(before))
            {
                return false;
            }

            // The prefab must be the stock sorter prefab of this grade, a power consumer without
            // audio, levels or storage addon, with exactly one collider and a finite sign height
            // and size.
            ModelProto[] models = LDB.models.modelArray;
            if (!Endpoint.Has(models, before.modelIndex))
            {
                return false;
            }
            ModelProto model = models[before.modelIndex];
            PrefabDesc desc = model?.prefabDesc;
            if (model == null || model.ID != before.modelIndex || desc == null || !desc.isInserter ||
                desc.inserterGrade != grade || !string.Equals(
                    model.PrefabPath, "Entities/Prefabs/inserter-" + grade, StringComparison.OrdinalIgnoreCase) ||
                !desc.isPowerConsumer || desc.minimapType != 0 || desc.hasAudio || desc.multiLevel ||
                desc.addonType == EAddonType.Storage || desc.colliders == null || desc.colliders.Length != 1 ||
                !Finite(desc.signHeight) || !Finite(desc.signSize))
            {
                return false;
            }

            // The single template collider must be a build box with the fixed centre offset,
            // extents and identity rotation checked here; TryBind stretches only its z extent.
            ColliderData template = desc.colliders[0];
            if (template.shape != EColliderShape.Box || template.usage != EColliderUsage.Build ||
                template.radius != 0f || !Near(template.pos, new Vector3(0f, 0.83f, 0f), 0.000001f) ||
                !Near(template.ext, new Vector3(0.26f, 0.15f, 0.115f), 0.000001f) ||
                !SameRotation(template.q, Quaternion.identity, 0.000001f))
            {
                return false;
            }

            reason = "sorter point-selection collider slot, owner or geometry is invalid";
            PlanetPhysics physics = planet.physics;
            // A collider id packs the chunk index above bit 20 and the slot below it: id 0x300005
            // gives chunk 3, slot 5.
            int chunkIndex = before.colliderId >> 20;
            int poolIndex = before.colliderId & 0xFFFFF;
            if (physics == null || !ReferenceEquals(physics.planet, planet) || physics.colChunks == null ||
                (uint)chunkIndex >= (uint)physics.colChunks.Length)
            {
                return false;
            }
            ColliderContainer colliderChunk = physics.colChunks[chunkIndex];
            if (colliderChunk == null || !Endpoint.Has(colliderChunk.colliderPool, poolIndex) || poolIndex >= colliderChunk.cursor)
            {
                return false;
            }
            // The stored collider must belong to this sorter entity, be unlinked, and lie in the
            // chunk its id names.
            ColliderData beforeCollider = physics.GetColliderData(before.colliderId);
            // TryBind builds the collider the sorter should have for each pose; either can fail on
            // degenerate geometry.
            if (beforeCollider.objType != EObjectType.Entity || beforeCollider.objId != sorterId ||
                beforeCollider.link != 0 || !Endpoint.IsFinite(beforeCollider.pos) ||
                PlanetPhysics.HashPhysBlock(beforeCollider.pos) != chunkIndex ||
                !TryBind(template, sorterId, before, beforePose, out ColliderData boundBefore) ||
                !TryBind(template, sorterId, after, afterPose, out ColliderData boundAfter))
            {
                return false;
            }
            // The game may bind the stored collider with the inserter's 180-degree
            // lookup yaw; that may be the original rendering basis rather than
            // stale state, so it is accepted too.
            if (beforeCollider.idType != boundBefore.idType || beforeCollider.radius != boundBefore.radius ||
                !Near(beforeCollider.ext, boundBefore.ext, 0.001f) || !Near(beforeCollider.pos, boundBefore.pos, 0.001f) ||
                (!SameRotation(beforeCollider.q, boundBefore.q, 0.00001f) &&
                 !SameRotation(beforeCollider.q, boundBefore.q * new Quaternion(0f, 1f, 0f, 0f), 0.00001f)) ||
                !Near(boundBefore.pos, boundAfter.pos, 0.0001f) || !Near(boundBefore.ext, boundAfter.ext, 0.0001f) ||
                !SameRotation(boundAfter.q, boundBefore.q * new Quaternion(0f, 1f, 0f, 0f), 0.000001f))
            {
                return false;
            }
            // The after centre is within 0.0001 of the before centre, but if it still hashes to
            // another chunk the stored position is kept, so the collider stays in the chunk its
            // unchanged id names.
            if (PlanetPhysics.HashPhysBlock(boundAfter.pos) != chunkIndex)
            {
                boundAfter.pos = beforeCollider.pos;
            }

            // Static hash buckets are chosen from the base position, which the swap moves from
            // before.pos to after.pos.
            reason = "sorter static hash ownership or destination bucket is invalid";
            HashSystem hashSystem = factory.hashSystemStatic;
            if (hashSystem == null || !StaticHashMove.TryPrepare(
                hashSystem, sorterId, before.hashAddress, before.pos, after.pos, out StaticHashMove hashMove) ||
                hashMove == null)
            {
                return false;
            }

            reason = "sorter power system is unavailable";
            PowerSystem powerSystem = factory.powerSystem;
            // The inserter's power consumer id must match the entity's, so the consumer that
            // PowerRelocation moves is the one the entity points to.
            if (powerSystem == null || !ReferenceEquals(powerSystem.factory, factory) ||
                !ReferenceEquals(powerSystem.planet, planet) || sorter.pcId != before.powerConId)
            {
                return false;
            }
            // On failure PowerRelocation.TryPrepare supplies its own reason through the same out
            // parameter.
            if (!PowerRelocation.TryPrepare(powerSystem, sorter.pcId, sorterId, before.pos, after.pos, out PowerRelocation power, out reason) ||
                power == null)
            {
                return false;
            }

            reason = "sorter sign or warning ownership is invalid";
            // The after sign is reset from the after pose only to get its new x, y and z;
            // signBinding keeps every other field of the existing sign, and WriteSign later writes
            // only those three coordinates.
            SignData beforeSign = factory.entitySignPool[sorterId];
            var afterSign = new SignData();
            afterSign.Reset(after.pos, after.rot, desc.signHeight, desc.signSize);
            if (!Finite(afterSign.x) || !Finite(afterSign.y) || !Finite(afterSign.z))
            {
                return false;
            }
            SignData signBinding = beforeSign;
            signBinding.x = afterSign.x;
            signBinding.y = afterSign.y;
            signBinding.z = afterSign.z;

            WarningSystem warningSystem = null;
            WarningData beforeWarning = default;
            WarningData afterWarning = default;
            // A warningId of 0 means the sorter has no warning; warningSystem then stays null and
            // the warning member is skipped everywhere.
            if (before.warningId != 0)
            {
                warningSystem = factory.gameData?.warningSystem;
                if (warningSystem == null || !Endpoint.Has(warningSystem.warningPool, before.warningId))
                {
                    return false;
                }
                beforeWarning = warningSystem.warningPool[before.warningId];
                if (beforeWarning.id != before.warningId || beforeWarning.objectId != sorterId ||
                    beforeWarning.astroId != planet.id || beforeWarning.factoryId != factory.index)
                {
                    return false;
                }
                afterWarning = beforeWarning;
                // The warning is raised along the planet radius by the sign height: after.pos (0,
                // 100, 0) with signHeight 2 gives (0, 102, 0).
                afterWarning.localPos = after.pos + after.pos.normalized * desc.signHeight;
                if (!Endpoint.IsFinite(afterWarning.localPos))
                {
                    return false;
                }
            }

            reason = "sorter live render slots are unavailable";
            // The model index must select a live inserter renderer of this prefab whose instance
            // row belongs to the sorter, and the power renderer must draw this power system and
            // hold a row for the relocated consumer.
            GPUInstancingManager manager = factoryModel.gpuiManager;
            PowerSystemRenderer powerRenderer = factoryModel.powerSystemRenderer;
            if (manager == null || !ReferenceEquals(manager.activeFactory, factory) ||
                !Endpoint.Has(manager.objectRenderers, before.modelIndex) ||
                !(manager.objectRenderers[before.modelIndex] is InserterRenderer renderer) || renderer.isPrebuild ||
                !ReferenceEquals(renderer.manager, manager) || !ReferenceEquals(renderer.objectDesc, desc) ||
                !Endpoint.Has(renderer.instPool, before.modelId) || !Endpoint.Has(renderer.pose2Pool, before.modelId) ||
                before.modelId >= renderer.instCursor || renderer.instPool[before.modelId].objId != sorterId ||
                powerRenderer == null || !ReferenceEquals(powerRenderer.powerSystem, powerSystem) ||
                !Endpoint.Has(powerRenderer.consumerArr, power.ConsumerId) || powerRenderer.consumerBuffer == null)
            {
                return false;
            }

            // The disk keeps its other fields and takes the new plug position and network id that
            // PowerRelocation computed for the consumer.
            PowerDiskRD beforeDisk = powerRenderer.consumerArr[power.ConsumerId];
            PowerDiskRD afterDisk = beforeDisk;
            afterDisk.x = power.After.plugPos.x;
            afterDisk.y = power.After.plugPos.y;
            afterDisk.z = power.After.plugPos.z;
            afterDisk.netId = (uint)power.After.networkId;
            // After construction, MatchesBefore checks every captured pool and value once more
            // against the live state, so nothing changed between the separate checks above.
            var candidate = new LiveDerivedState(
                factory, planet, factoryModel, before, after, beforePose, afterPose, hashMove, powerSystem,
                power, physics, colliderChunk, beforeCollider, boundAfter, beforeSign, signBinding,
                warningSystem, beforeWarning, afterWarning, manager, renderer, powerRenderer, beforeDisk, afterDisk);
            if (!candidate.MatchesBefore())
            {
                return false;
            }
            state = candidate;
            // An empty reason marks success; the state returned is used only for this single move.
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// True only if the entity, pose, hash, power, collider, sign, warning, render row and
        /// display disk are all still exactly in their prepared before form, in the same arrays.
        /// </summary>
        internal bool MatchesBefore() =>
            OwnsEntity() && entities[before.id].Equals(before) && poses[before.inserterId].Equals(beforePose) &&
            MatchesRecords(false) && MatchesModel(before, beforePose) && MatchesPowerDisk(beforeDisk);

        /// <summary>
        /// The expected entity is after, with the hash address that Apply writes. Render rows
        /// depend on refreshed: before Refresh they must be untouched and still in before form;
        /// after it they must show the after pose.
        /// </summary>
        internal bool MatchesAfter()
        {
            EntityData expected = after;
            expected.hashAddress = AfterHashAddress;
            return OwnsEntity() && entities[before.id].Equals(expected) && poses[before.inserterId].Equals(afterPose) &&
                MatchesRecords(true) &&
                (!refreshed ? !modelAttempted && !powerRenderAttempted && MatchesModel(before, beforePose) && MatchesPowerDisk(beforeDisk) :
                 MatchesModel(after, afterPose) && MatchesPowerDisk(afterDisk));
        }

        /// <summary>
        /// Writes the dependent records once the caller has written the owning entity
        /// and pose rows in their after form, while PowerSystem and PlanetPhysics
        /// colliders still describe the before world.
        /// </summary>
        internal void Apply()
        {
            // Apply requires the entity row to equal after and the pose row to equal afterPose
            // exactly, while every dependent record, render row and disk still holds its before
            // form; otherwise it throws before writing anything.
            if (!OwnsEntity() || !entities[before.id].Equals(after) || !poses[before.inserterId].Equals(afterPose) ||
                !MatchesRecords(false) || !MatchesModel(before, beforePose) || !MatchesPowerDisk(beforeDisk))
            {
                throw new InvalidOperationException("Sorter derived records changed after preparation.");
            }

            // The hash moves first because the entity's hashAddress written next names the slot
            // that hash.Apply fills.
            hash.Apply();
            entities[before.id].hashAddress = AfterHashAddress;
            power.Apply();
            // The collider is written only when the bound after form differs, and colliderChanged
            // then gates its rollback.
            if (!afterCollider.Equals(beforeCollider))
            {
                colliderChanged = true;
                physics.SetColliderData(before.colliderId, afterCollider);
            }
            // Each attempted flag is set before its write, so a throw part way through still lets
            // Restore examine that domain.
            signAttempted = true;
            WriteSign(afterSign);
            // Warnings are null when the sorter has no warning, in which case nothing is written
            // here.
            if (warnings != null)
            {
                warningAttempted = true;
                warnings[before.warningId].localPos = afterWarning.localPos;
            }
        }

        /// <summary>
        /// Changes only the two rendering allocations after the logic world is visibly
        /// at the end. GPUInstancingManager.Update rewrites its two live buffers every
        /// frame, including a paused frame, so this does not wait for the next logic
        /// tick or rotate the retained transform/ADDPOSE again.
        /// </summary>
        internal void Refresh()
        {
            // Refresh runs at most once and only from the complete after form, including the hash
            // address and all logic records that Apply wrote.
            if (refreshed || !MatchesAfter())
            {
                throw new InvalidOperationException("Sorter render targets changed before refresh.");
            }
            // The model flag is set before AlterModel, so a throw inside it still makes Restore
            // rewrite the instance from the before pose.
            modelAttempted = true;
            manager.AlterModel(before.modelIndex, before.modelId, before.id, after.pos, after.rot, true);
            powerRenderAttempted = true;
            // The display disk is written to both the managed array and the GPU buffer.
            WritePowerDisk(afterDisk);
            refreshed = true;
        }

        internal bool Restore()
        {
            // Each domain runs in its own try, so one failure only clears restored and the
            // remaining domains are still put back. A domain is rewritten only when its current
            // value is in either the before or after form; any other value is left as found and
            // reported as failed.
            bool restored = true;
            if (warningAttempted)
            {
                try
                {
                    if (warnings == null || !OwnsWarning())
                    {
                        restored = false;
                    }
                    else
                    {
                        // Only localPos was written, so only localPos is compared and restored.
                        Vector3 current = warnings[before.warningId].localPos;
                        if (!current.Equals(beforeWarning.localPos) && !current.Equals(afterWarning.localPos))
                        {
                            restored = false;
                        }
                        else
                        {
                            warnings[before.warningId].localPos = beforeWarning.localPos;
                        }
                    }
                }
                catch { restored = false; }
            }
            if (signAttempted)
            {
                try
                {
                    // The sign and entity pools must still be the captured arrays, the entity slot
                    // must still be this sorter, and only the three coordinates WriteSign touches
                    // are compared.
                    if (!ReferenceEquals(factory.entitySignPool, signs) || !ReferenceEquals(factory.entityPool, entities) ||
                        entities[before.id].id != before.id || entities[before.id].inserterId != before.inserterId ||
                        (!MatchesSignPosition(signs[before.id], beforeSign) && !MatchesSignPosition(signs[before.id], afterSign)))
                    {
                        restored = false;
                    }
                    else
                    {
                        WriteSign(beforeSign);
                    }
                }
                catch { restored = false; }
            }
            if (colliderChanged)
            {
                try
                {
                    if (!MatchesCollider(beforeCollider) && !MatchesCollider(afterCollider))
                    {
                        restored = false;
                    }
                    else
                    {
                        // If the dirty flag is clear while the after collider is still stored, the
                        // after collider may already be in use, so the flag is set to make the
                        // before collider take effect too. Otherwise the flag takes back its value
                        // from preparation.
                        bool dirtyObservedAfter = !physics.isPlanetPhysicsColliderDirty && MatchesCollider(afterCollider);
                        if (!MatchesCollider(beforeCollider))
                        {
                            physics.SetColliderData(before.colliderId, beforeCollider);
                        }
                        physics.isPlanetPhysicsColliderDirty = beforeColliderDirty || dirtyObservedAfter;
                    }
                }
                catch { restored = false; }
            }
            try
            {
                // Power and hash rollback run whether or not Apply reached them; each inner
                // Restore reports success when its records are in the before form.
                if (!ReferenceEquals(factory.powerSystem, powerSystem) || !power.Restore())
                {
                    restored = false;
                }
            }
            catch { restored = false; }
            try
            {
                if (!ReferenceEquals(factory.hashSystemStatic, hash.System) || !hash.Restore())
                {
                    restored = false;
                }
            }
            catch { restored = false; }
            if (modelAttempted)
            {
                try
                {
                    // The instance is rewritten only once the entity position, rotation and pose
                    // are back in their before form, so the entity row must be restored before
                    // this runs.
                    if (!OwnsModel() || !OwnsEntity() || !entities[before.id].pos.Equals(before.pos) ||
                        !entities[before.id].rot.Equals(before.rot) || !poses[before.inserterId].Equals(beforePose))
                    {
                        restored = false;
                    }
                    else
                    {
                        manager.AlterModel(before.modelIndex, before.modelId, before.id, before.pos, before.rot, true);
                    }
                }
                catch { restored = false; }
            }
            if (powerRenderAttempted)
            {
                try
                {
                    // The disk is put back only from one of the two known forms, through the same
                    // ownership check that WritePowerDisk uses.
                    if (!MatchesPowerDisk(beforeDisk) && !MatchesPowerDisk(afterDisk))
                    {
                        restored = false;
                    }
                    else
                    {
                        WritePowerDisk(beforeDisk);
                    }
                }
                catch { restored = false; }
            }
            // The final verdict needs both no failed domain and a complete before form across
            // every member.
            try { return MatchesBefore() && restored; }
            catch { return false; }
        }

        /// <summary>
        /// Checks that the planet, factory and model still point at each other and are local and
        /// loaded, that the entity and pose pools are the captured arrays, and that the entity slot
        /// still holds this sorter and its inserter.
        /// </summary>
        private bool OwnsEntity() =>
            ReferenceEquals(factory.planet, planet) && ReferenceEquals(planet.factory, factory) && planet.factoryLoaded &&
            ReferenceEquals(GameMain.localPlanet, planet) && ReferenceEquals(planet.factoryModel, factoryModel) &&
            ReferenceEquals(factory.entityPool, entities) && entities[before.id].id == before.id &&
            entities[before.id].inserterId == before.inserterId && ReferenceEquals(factory.factorySystem.inserterPosePool, poses);

        /// <summary>
        /// Covers the logic-side members only: hash, power, collider, sign and warning, each in the
        /// phase requested.
        /// </summary>
        private bool MatchesRecords(bool afterMove) =>
            ReferenceEquals(factory.hashSystemStatic, hash.System) && hash.Matches(afterMove) &&
            ReferenceEquals(factory.powerSystem, powerSystem) &&
            (afterMove ? power.MatchesAfter() : power.MatchesBefore()) &&
            MatchesCollider(afterMove ? afterCollider : beforeCollider) && MatchesSign(afterMove) &&
            MatchesWarning(afterMove);

        /// <summary>
        /// Rederives the chunk and slot from the unchanged collider id and requires the same
        /// physics, chunk, pool array and a slot below the chunk cursor before comparing the stored
        /// data.
        /// </summary>
        private bool MatchesCollider(ColliderData expected)
        {
            int chunk = before.colliderId >> 20;
            int pool = before.colliderId & 0xFFFFF;
            var chunks = physics.colChunks;
            return ReferenceEquals(planet.physics, physics) && chunks != null && (uint)chunk < (uint)chunks.Length &&
                ReferenceEquals(chunks[chunk], colliderChunk) && ReferenceEquals(colliderChunk.colliderPool, colliderPool) &&
                pool < colliderChunk.cursor && colliderPool[pool].Equals(expected);
        }

        /// <summary>
        /// Full sign equality, unlike MatchesSignPosition, which Restore uses and which compares
        /// only the coordinates that WriteSign changes.
        /// </summary>
        private bool MatchesSign(bool afterMove) =>
            ReferenceEquals(factory.entitySignPool, signs) && signs[before.id].Equals(afterMove ? afterSign : beforeSign);
        private static bool MatchesSignPosition(SignData current, SignData expected) =>
            current.x.Equals(expected.x) && current.y.Equals(expected.y) && current.z.Equals(expected.z);

        /// <summary>
        /// The warning row must still carry the same id, object, planet and factory as when
        /// prepared, in the same warning system and pool.
        /// </summary>
        private bool OwnsWarning() =>
            warnings != null && ReferenceEquals(factory.gameData?.warningSystem, warningSystem) &&
            ReferenceEquals(warningSystem?.warningPool, warnings) && warnings[before.warningId].id == beforeWarning.id &&
            warnings[before.warningId].objectId == beforeWarning.objectId &&
            warnings[before.warningId].astroId == beforeWarning.astroId &&
            warnings[before.warningId].factoryId == beforeWarning.factoryId;

        /// <summary>
        /// With no warning, the member always matches; otherwise the whole warning row must equal
        /// the expected form.
        /// </summary>
        private bool MatchesWarning(bool afterMove) =>
            warnings == null || (OwnsWarning() && warnings[before.warningId].Equals(afterMove ? afterWarning : beforeWarning));

        /// <summary>
        /// The render row belongs to the sorter only while the same manager, renderer and pool
        /// arrays are live, the row lies below the instance cursor and names this entity.
        /// </summary>
        private bool OwnsModel() =>
            ReferenceEquals(planet.factoryModel, factoryModel) && ReferenceEquals(factoryModel.gpuiManager, manager) &&
            ReferenceEquals(manager.activeFactory, factory) && Endpoint.Has(manager.objectRenderers, before.modelIndex) &&
            ReferenceEquals(manager.objectRenderers[before.modelIndex], renderer) &&
            ReferenceEquals(renderer.instPool, modelRoots) && ReferenceEquals(renderer.pose2Pool, modelEnds) &&
            before.modelId < renderer.instCursor && modelRoots[before.modelId].objId == before.id;

        /// <summary>
        /// Compares exact float values: the instance row against the entity's base position and
        /// rotation, and the end row against the pose's end position, rotation and t1 and t2.
        /// </summary>
        private bool MatchesModel(EntityData entity, InserterPose pose)
        {
            if (!OwnsModel())
            {
                return false;
            }
            GPUOBJECT row = modelRoots[before.modelId];
            ADDPOSE end = modelEnds[before.modelId];
            return row.posx.Equals(entity.pos.x) && row.posy.Equals(entity.pos.y) && row.posz.Equals(entity.pos.z) &&
                row.rotx.Equals(entity.rot.x) && row.roty.Equals(entity.rot.y) && row.rotz.Equals(entity.rot.z) && row.rotw.Equals(entity.rot.w) &&
                end.px.Equals(pose.pos2.x) && end.py.Equals(pose.pos2.y) && end.pz.Equals(pose.pos2.z) &&
                end.rx.Equals(pose.rot2.x) && end.ry.Equals(pose.rot2.y) && end.rz.Equals(pose.rot2.z) && end.rw.Equals(pose.rot2.w) &&
                end.t1.Equals(pose.t1) && end.t2.Equals(pose.t2);
        }

        /// <summary>
        /// Both the display array and its GPU buffer must still be the ones captured, since a write
        /// has to reach both.
        /// </summary>
        private bool OwnsPowerDisk() =>
            ReferenceEquals(planet.factoryModel, factoryModel) && ReferenceEquals(factoryModel.powerSystemRenderer, powerRenderer) &&
            ReferenceEquals(powerRenderer.powerSystem, powerSystem) && ReferenceEquals(powerRenderer.consumerArr, disks) &&
            ReferenceEquals(powerRenderer.consumerBuffer, diskBuffer);

        /// <summary>
        /// Compares the whole disk row, including fields the move never changes.
        /// </summary>
        private bool MatchesPowerDisk(PowerDiskRD value) => OwnsPowerDisk() && disks[power.ConsumerId].Equals(value);

        /// <summary>
        /// Refuses to write when the renderer has swapped its array or buffer, so no stale array is
        /// changed.
        /// </summary>
        private void WritePowerDisk(PowerDiskRD value)
        {
            if (!OwnsPowerDisk())
            {
                throw new InvalidOperationException("Power display allocation no longer owns the sorter.");
            }
            int id = power.ConsumerId;
            disks[id] = value;
            // ComputeBuffer.SetData uploads exactly one element, taken from index id of the array
            // into index id of the buffer, rather than the whole array.
            diskBuffer.SetData(disks, id, id, 1);
        }

        /// <summary>
        /// Writes through a ref into the live sign row, so only x, y and z change and every other
        /// sign field stays as it is.
        /// </summary>
        private void WriteSign(SignData value)
        {
            ref SignData present = ref signs[before.id];
            present.x = value.x;
            present.y = value.y;
            present.z = value.z;
        }

        /// <summary>
        /// Builds the collider for an inserter pose: the box is centred halfway between base and
        /// end and its forward axis runs from base to end. The up hint is the sum of the two ends'
        /// up vectors.
        /// </summary>
        private static bool TryBind(
            ColliderData original,
            int entityId,
            EntityData entity,
            InserterPose pose,
            out ColliderData bound)
        {
            bound = default;
            Vector3 axis = pose.pos2 - entity.pos;
            Vector3 supplemental = entity.rot * Vector3.up + pose.rot2 * Vector3.up;
            // Rejects a base and end that are almost the same point, up vectors that cancel, and
            // an up hint nearly parallel to the axis, since LookRotation has no stable result for
            // these.
            if (!Endpoint.IsFinite(axis) || !Endpoint.IsFinite(supplemental) ||
                axis.sqrMagnitude < 1E-04f || supplemental.sqrMagnitude < 1E-04f ||
                Vector3.Cross(axis.normalized, supplemental.normalized).sqrMagnitude < 1E-04f)
            {
                return false;
            }
            Vector3 center = Vector3.Lerp(entity.pos, pose.pos2, 0.5f);
            Quaternion sourceRotation = Quaternion.LookRotation(axis, supplemental.normalized);
            // The z half-extent covers half the span plus the template's own depth: ends 2 apart
            // with ext.z 0.115 give 1.115, with 0.1 as the floor.
            original.ext.z = Mathf.Max(0.1f, Vector3.Distance(pose.pos2, entity.pos) * 0.5f + original.ext.z);
            bound = original.BindToObject(entityId, 0, EObjectType.Entity, center, sourceRotation);
            return Endpoint.IsFinite(bound.pos) && Endpoint.IsFinite(bound.ext) && Endpoint.IsFinite(bound.q);
        }

        private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        /// <summary>
        /// Compares squared lengths, so the tolerance is a distance: 0.001 accepts points up to
        /// 0.001 apart.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b, float tolerance) => (a - b).sqrMagnitude <= tolerance * tolerance;
        /// <summary>
        /// Accepts a quaternion whose squared norm is within 0.01 of one.
        /// </summary>
        private static bool IsUnit(Quaternion q) =>
            Math.Abs(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w - 1f) < 0.01f;
        /// <summary>
        /// q and -q are the same rotation, so b is negated when the dot product is negative before
        /// the squared componentwise difference is taken: (0,0,0,1) against (0,0,0,-1) gives a
        /// difference of 0.
        /// </summary>
        private static bool SameRotation(Quaternion a, Quaternion b, float squaredTolerance)
        {
            float sign = (a.x * b.x) + (a.y * b.y) + (a.z * b.z) + (a.w * b.w) < 0f ? -1f : 1f;
            float dx = a.x - (b.x * sign), dy = a.y - (b.y * sign), dz = a.z - (b.z * sign), dw = a.w - (b.w * sign);
            return ((dx * dx) + (dy * dy) + (dz * dz) + (dw * dw)) <= squaredTolerance;
        }

        /// <summary>
        /// One forward/rollback move between adjacent visible static buckets.
        /// It allows one-slot growth of the target bucket, but refuses a move
        /// that may reallocate a bucket too large for growth to remain exact.
        /// </summary>
        internal sealed class StaticHashMove
        {
            /// <summary>
            /// A hash address stores the bucket above bit 22 and the slot in the low 22 bits:
            /// bucket 3, slot 7 is (3 &lt;&lt; 22) | 7 = 12582919.
            /// </summary>
            private const int Shift = 22;
            private const int SlotMask = (1 << Shift) - 1;
            private readonly int objectId, oldBucket, newBucket, sourceSlot, targetSlot, sourceCursor;
            private readonly int sourceRecycleCount, targetCursor, targetRecycleCount, sourceRecycleValue;
            private readonly int targetValue, sourceBase, sourceEnd, targetBase, targetEnd;
            private readonly int nextSourceBase, nextSourceEnd, nextTargetBase, nextTargetEnd;
            /// <summary>
            /// The cursor arrays are never replaced, even on growth, so they are shared by the
            /// before and after forms; pool, recycle and offsets have old and next copies, which
            /// are the same arrays when nothing grows.
            /// </summary>
            private readonly int[] oldPool, oldRecycle, oldOffsets, cursors, recycleCursors;
            private readonly int[] nextPool, nextRecycle, nextOffsets;
            private readonly int[] originalCursors, originalRecycleCursors;
            private readonly bool grow;
            /// <summary>
            /// Set only when Apply actually writes a bucket change; a same-bucket move never sets
            /// it.
            /// </summary>
            private bool attempted;

            internal HashSystem System { get; }
            internal int AfterAddress { get; }
            private bool ChangesBucket => oldBucket != newBucket;
            private int SourceRecycleIndex => sourceBase + sourceRecycleCount;
            private int TargetIndex => nextTargetBase + targetSlot;

            /// <summary>
            /// Captures every base, end, cursor and overwritten value in both array forms, so
            /// Matches can check either phase and Restore can rewrite the exact original values.
            /// </summary>
            private StaticHashMove(
                HashSystem system, int objectId, int oldBucket, int newBucket, int sourceSlot, int targetSlot,
                bool grow, int[] nextPool, int[] nextRecycle, int[] nextOffsets)
            {
                System = system;
                this.objectId = objectId;
                this.oldBucket = oldBucket;
                this.newBucket = newBucket;
                this.sourceSlot = sourceSlot;
                this.targetSlot = targetSlot;
                this.grow = grow;
                oldPool = system.hashPool;
                oldRecycle = system.hashRecycle;
                oldOffsets = system.bucketOffsets;
                cursors = system.bucketCursors;
                recycleCursors = system.bucketRecycleCursors;
                // Without growth the next arrays are the same arrays as the system's own.
                this.nextPool = nextPool;
                this.nextRecycle = nextRecycle;
                this.nextOffsets = nextOffsets;
                sourceBase = oldOffsets[oldBucket];
                sourceEnd = oldOffsets[oldBucket + 1];
                targetBase = oldOffsets[newBucket];
                targetEnd = oldOffsets[newBucket + 1];
                nextSourceBase = nextOffsets[oldBucket];
                nextSourceEnd = nextOffsets[oldBucket + 1];
                nextTargetBase = nextOffsets[newBucket];
                nextTargetEnd = nextOffsets[newBucket + 1];
                sourceCursor = cursors[oldBucket];
                sourceRecycleCount = recycleCursors[oldBucket];
                targetCursor = cursors[newBucket];
                targetRecycleCount = recycleCursors[newBucket];
                // Values about to be overwritten: the recycle entry that Apply pushes over, and
                // the target slot value (zero, or the id itself when the bucket does not change).
                sourceRecycleValue = ChangesBucket ? oldRecycle[SourceRecycleIndex] : 0;
                targetValue = ChangesBucket ? nextPool[TargetIndex] : objectId;
                // Only a grown move keeps copies of the cursors, which SameGrownContents needs to
                // prove that the grown arrays hold exactly the original rows.
                if (grow)
                {
                    originalCursors = (int[])cursors.Clone();
                    originalRecycleCursors = (int[])recycleCursors.Clone();
                }
                // When the bucket is unchanged, targetSlot equals sourceSlot, so the address stays
                // the same.
                AfterAddress = (newBucket << Shift) | targetSlot;
            }

            internal static bool TryPrepare(
                HashSystem system, int id, int address, Vector3 oldPos, Vector3 newPos,
                out StaticHashMove result)
            {
                result = null;
                // Buckets are taken from the live position lookup for both positions, and the old
                // one must agree with the bucket encoded in the entity's stored address.
                return Endpoint.IsFinite(oldPos) && Endpoint.IsFinite(newPos) &&
                    HashSystem.bucketMap != null && HashSystem.cellSize > 0f && Finite(HashSystem.cellSize) &&
                    system.bucketCursors?.Length == HashSystem.bucketCount &&
                    TryPrepareSlots(system, id, address,
                        system.GetBucketIdxAtPoint(oldPos), system.GetBucketIdxAtPoint(newPos), out result);
            }

            internal static bool TryPrepareSlots(
                HashSystem system, int id, int address, int expectedOldBucket, int newBucket,
                out StaticHashMove result)
            {
                result = null;
                // Ids must be positive and fit in 28 bits, and the pool and recycle arrays must be
                // the same length.
                if (id <= 0 || id > 0xFFFFFFF || address < 0 || system.hashPool == null ||
                    system.hashRecycle == null || system.hashRecycle.Length != system.hashPool.Length ||
                    system.bucketOffsets == null || system.bucketCursors == null ||
                    system.bucketRecycleCursors == null)
                {
                    return false;
                }
                int buckets = system.bucketCursors.Length;
                // At most 512 buckets, with one more offset than buckets marking the end of the
                // last one.
                if (buckets <= 0 || buckets > 512 || system.bucketOffsets.Length != buckets + 1 ||
                    system.bucketRecycleCursors.Length != buckets)
                {
                    return false;
                }
                int oldBucket = address >> Shift;
                int sourceSlot = address & SlotMask;
                // The source slot must be live (below the bucket cursor) and must actually hold
                // the id.
                if (expectedOldBucket != oldBucket || (uint)oldBucket >= (uint)buckets || (uint)newBucket >= (uint)buckets ||
                    !ValidBucket(system, oldBucket) || !ValidBucket(system, newBucket) ||
                    sourceSlot >= system.bucketCursors[oldBucket] ||
                    system.hashPool[system.bucketOffsets[oldBucket] + sourceSlot] != id)
                {
                    return false;
                }
                int[] pool = system.hashPool, recycle = system.hashRecycle, offsets = system.bucketOffsets;
                int recycleCount = system.bucketRecycleCursors[oldBucket];
                int sourceCursor = system.bucketCursors[oldBucket];
                int sourceBase = offsets[oldBucket];
                // A bucket that holds the id has at least one live slot, so a recycle count equal
                // to or above the cursor is inconsistent.
                if (recycleCount >= sourceCursor)
                {
                    return false;
                }
                // The source slot must not already be listed as free, or pushing it again would
                // duplicate it.
                for (int i = 0; i < recycleCount; i++)
                {
                    if (recycle[sourceBase + i] == sourceSlot)
                    {
                        return false;
                    }
                }
                // The id must occur exactly once in its bucket, so clearing one slot removes it
                // entirely.
                for (int i = 0; i < sourceCursor; i++)
                {
                    if (i != sourceSlot && pool[sourceBase + i] == id)
                    {
                        return false;
                    }
                }
                int targetSlot = sourceSlot;
                bool grow = false;
                // Only a bucket change moves the entry; within one bucket the slot and address
                // stay as they are.
                if (oldBucket != newBucket)
                {
                    int targetBase = offsets[newBucket], targetEnd = offsets[newBucket + 1];
                    // Buckets must occupy disjoint regions of the pool in offset order;
                    // overlapping regions are refused.
                    if ((oldBucket < newBucket && offsets[oldBucket + 1] > targetBase) ||
                        (newBucket < oldBucket && offsets[newBucket + 1] > sourceBase))
                    {
                        return false;
                    }
                    int newRecycle = system.bucketRecycleCursors[newBucket];
                    int newCursor = system.bucketCursors[newBucket];
                    int targetCapacity = targetEnd - targetBase;
                    // The target bucket must not already hold the id.
                    for (int i = 0; i < newCursor; i++)
                    {
                        if (pool[targetBase + i] == id)
                        {
                            return false;
                        }
                    }
                    // A recycled slot is taken from the top of the recycle stack; it must be below
                    // the cursor, empty, and listed only once.
                    if (newRecycle > 0)
                    {
                        targetSlot = recycle[targetBase + newRecycle - 1];
                        if ((uint)targetSlot >= (uint)newCursor || pool[targetBase + targetSlot] != 0)
                        {
                            return false;
                        }
                        for (int i = 0; i < newRecycle - 1; i++)
                        {
                            if (recycle[targetBase + i] == targetSlot)
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Without free slots the entry appends at the cursor, which must still fit
                        // in the 22-bit slot field.
                        targetSlot = newCursor;
                        if (targetSlot > SlotMask)
                        {
                            return false;
                        }
                        // Appending into the last slot of the bucket or beyond triggers growth:
                        // capacity 8 with cursor 7 grows.
                        if (targetSlot >= targetCapacity - 1)
                        {
                            grow = true;
                            int nextTargetEnd = offsets[newBucket + 1];
                            int oldLength = offsets[buckets];
                            // Growth needs consistent offsets, room in the pool, a capacity small
                            // enough to double, and strictly increasing bucket offsets.
                            if (nextTargetEnd > oldLength || oldLength > pool.Length ||
                                targetCapacity > 2097152 || oldLength > int.MaxValue - targetCapacity)
                            {
                                return false;
                            }
                            for (int i = 1; i <= buckets; i++)
                            {
                                if (offsets[i] <= offsets[i - 1])
                                {
                                    return false;
                                }
                            }
                            // New arrays insert targetCapacity empty slots right after the target
                            // bucket and shift everything after it: offsets [0,8,16,24] with
                            // bucket 1 of capacity 8 become [0,8,24,32], rows 16..23 move to
                            // 24..31, and the new slots 16..23 are zero.
                            int nextLength = Math.Max(pool.Length, oldLength + targetCapacity);
                            int[] nextPool = new int[nextLength];
                            int[] nextRecycle = new int[nextLength];
                            int[] nextOffsets = (int[])offsets.Clone();
                            Array.Copy(pool, 0, nextPool, 0, nextTargetEnd);
                            Array.Copy(pool, nextTargetEnd, nextPool, nextTargetEnd + targetCapacity, oldLength - nextTargetEnd);
                            Array.Copy(recycle, 0, nextRecycle, 0, nextTargetEnd);
                            Array.Copy(recycle, nextTargetEnd, nextRecycle, nextTargetEnd + targetCapacity, oldLength - nextTargetEnd);
                            for (int i = newBucket + 1; i <= buckets; i++)
                            {
                                nextOffsets[i] += targetCapacity;
                            }
                            pool = nextPool;
                            recycle = nextRecycle;
                            offsets = nextOffsets;
                        }
                        // The chosen append slot must be empty in whichever array form the move
                        // will use.
                        if (pool[offsets[newBucket] + targetSlot] != 0)
                        {
                            return false;
                        }
                    }
                }
                result = new StaticHashMove(system, id, oldBucket, newBucket, sourceSlot, targetSlot, grow, pool, recycle, offsets);
                // The built move is checked once more in its before form before it is handed back.
                return result.Matches(false);
            }

            /// <summary>
            /// A bucket is valid when its region lies inside the pool with positive size, its
            /// cursor and recycle count fit the region, and its capacity fits the slot field.
            /// </summary>
            private static bool ValidBucket(HashSystem system, int bucket)
            {
                int start = system.bucketOffsets[bucket];
                int end = system.bucketOffsets[bucket + 1];
                int cursor = system.bucketCursors[bucket];
                int recycle = system.bucketRecycleCursors[bucket];
                return start >= 0 && end > start && end <= system.hashPool.Length &&
                    cursor >= 0 && cursor <= end - start && recycle >= 0 && recycle <= cursor &&
                    end - start <= 1 << Shift;
            }

            internal bool Matches(bool afterMove)
            {
                // The phase selects which pool, recycle and offset arrays must be installed in the
                // system; the cursor arrays are the same in both phases.
                int[] pool = afterMove ? nextPool : oldPool;
                int[] recycle = afterMove ? nextRecycle : oldRecycle;
                int[] offsets = afterMove ? nextOffsets : oldOffsets;
                if (!ReferenceEquals(System.hashPool, pool) || !ReferenceEquals(System.hashRecycle, recycle) ||
                    !ReferenceEquals(System.bucketOffsets, offsets) ||
                    !ReferenceEquals(System.bucketCursors, cursors) ||
                    !ReferenceEquals(System.bucketRecycleCursors, recycleCursors) ||
                    cursors[oldBucket] != sourceCursor ||
                    offsets[oldBucket] != (afterMove ? nextSourceBase : sourceBase) ||
                    offsets[oldBucket + 1] != (afterMove ? nextSourceEnd : sourceEnd) ||
                    offsets[newBucket] != (afterMove ? nextTargetBase : targetBase) ||
                    offsets[newBucket + 1] != (afterMove ? nextTargetEnd : targetEnd))
                {
                    return false;
                }
                // The source bucket's base in the selected arrays.
                int oldBase = offsets[oldBucket];
                if (!ChangesBucket)
                {
                    // Within one bucket the move changes nothing in the hash, so only the id at
                    // its slot is checked.
                    return pool[oldBase + sourceSlot] == objectId;
                }
                // After the move the source slot is empty and pushed onto its recycle stack, and
                // the target either grew its cursor by one or popped one recycle entry; before the
                // move all these hold their captured values.
                if (pool[oldBase + sourceSlot] != (afterMove ? 0 : objectId) ||
                    recycleCursors[oldBucket] != sourceRecycleCount + (afterMove ? 1 : 0) || 
                    recycle[oldBase + sourceRecycleCount] != (afterMove ? sourceSlot : sourceRecycleValue) ||
                    cursors[newBucket] != targetCursor + (afterMove && targetRecycleCount == 0 ? 1 : 0) ||
                    recycleCursors[newBucket] != targetRecycleCount - (afterMove && targetRecycleCount > 0 ? 1 : 0))
                {
                    return false;
                }
                if (!afterMove && grow && targetSlot >= targetEnd - targetBase)
                {
                    // A grown before instance owns a different, correctly sized
                    // target array. Its Apply preconditions proved that this slot
                    // had been absent, but no before-array value exists to compare.
                    return true;
                }
                // The target slot holds the id after the move or its original value before it. A
                // popped recycle entry stays in the array below the new count, so it is still
                // compared.
                int newBase = offsets[newBucket];
                return pool[newBase + targetSlot] == (afterMove ? objectId : targetValue) &&
                    (targetRecycleCount == 0 || recycle[newBase + targetRecycleCount - 1] == targetSlot);
            }

            /// <summary>
            /// Compares the grown arrays with the original ones: only buckets after
            /// the target moved by its capacity, cursors differ only by this move,
            /// and every original live/recycle row is preserved.
            /// </summary>
            private bool SameGrownContents(bool afterMove)
            {
                // The original cursor copies exist only for a grown move.
                if (originalCursors == null || originalRecycleCursors == null)
                {
                    return false;
                }
                int targetCapacity = targetEnd - targetBase;
                for (int bucket = 0; bucket < cursors.Length; bucket++)
                {
                    // Each bucket's offset may move only by the inserted capacity, and only for
                    // buckets after the target.
                    int capacity = nextOffsets[bucket] - oldOffsets[bucket];
                    int expectedCapacity = bucket > newBucket ? targetCapacity : 0;
                    if (capacity != expectedCapacity ||
                        cursors[bucket] != originalCursors[bucket] + (afterMove && bucket == newBucket ? 1 : 0) ||
                        recycleCursors[bucket] != originalRecycleCursors[bucket] +
                            (afterMove && bucket == oldBucket ? 1 : 0))
                    {
                        return false;
                    }
                    // Every original live row must be copied unchanged, except the source slot
                    // that the after form has emptied.
                    for (int slot = 0; slot < originalCursors[bucket]; slot++)
                    {
                        bool sourceEmptied = afterMove && bucket == oldBucket && slot == sourceSlot;
                        if (!sourceEmptied && oldPool[oldOffsets[bucket] + slot] != nextPool[nextOffsets[bucket] + slot])
                        {
                            return false;
                        }
                    }
                    for (int slot = 0; slot < originalRecycleCursors[bucket]; slot++)
                    {
                        if (oldRecycle[oldOffsets[bucket] + slot] != nextRecycle[nextOffsets[bucket] + slot])
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            internal void Apply()
            {
                // A grown move also requires the grown arrays to still mirror the live original
                // ones, since Apply publishes them in place of the old arrays.
                if (!Matches(false) || grow && !SameGrownContents(false))
                {
                    throw new InvalidOperationException("Sorter hash index changed after preparation.");
                }
                if (!ChangesBucket)
                {
                    return;
                }
                attempted = true;
                // Without growth these writes go straight into the live arrays; with growth they
                // go into the next arrays, which are not yet installed.
                nextPool[TargetIndex] = objectId;
                nextPool[nextSourceBase + sourceSlot] = 0;
                nextRecycle[nextSourceBase + sourceRecycleCount] = sourceSlot;
                // The old arrays are left untouched, and Restore relies on that to return to them.
                if (grow)
                {
                    System.hashPool = nextPool;
                    System.hashRecycle = nextRecycle;
                    System.bucketOffsets = nextOffsets;
                }
                // Cursors change last; the shared cursor arrays are the only part that both array
                // forms see.
                recycleCursors[oldBucket] = sourceRecycleCount + 1;
                if (targetRecycleCount > 0)
                {
                    recycleCursors[newBucket] = targetRecycleCount - 1;
                }
                else
                {
                    cursors[newBucket] = targetCursor + 1;
                }
            }

            internal bool Restore()
            {
                // Restore reports success only when the before form is complete.
                if (!attempted || Matches(false))
                {
                    // Nothing was written, or the before-form is already in place.
                    return Matches(false);
                }
                // Partial or foreign states are never rewritten; only a complete after form is
                // reversed.
                if (!Matches(true))
                {
                    return false;
                }
                // Growth is undone by reinstalling the untouched old arrays, but only after the
                // grown arrays are proved to mirror them.
                bool grownFormOwnsSystem = grow && SameGrownContents(true);
                if (grownFormOwnsSystem)
                {
                    // The complete after-form and the complete before-form
                    // preserved rows live in these two independent full arrays,
                    // even though some phase-owned append/pop cursors differ.
                    System.hashPool = oldPool;
                    System.hashRecycle = oldRecycle;
                    System.bucketOffsets = oldOffsets;
                }
                else
                {
                    // Without growth the three values written by Apply are put back from the
                    // captured originals.
                    nextPool[nextSourceBase + sourceSlot] = objectId;
                    nextPool[TargetIndex] = targetValue;
                    nextRecycle[nextSourceBase + sourceRecycleCount] = sourceRecycleValue;
                }
                // The cursors are shared by both forms, so they are reset in every case.
                recycleCursors[oldBucket] = sourceRecycleCount;
                recycleCursors[newBucket] = targetRecycleCount;
                cursors[newBucket] = targetCursor;
                // A grown move counts as restored only if the old arrays were reinstalled and the
                // full before form now matches.
                return (!grow || grownFormOwnsSystem) && Matches(false);
            }
        }
    }
}
