/*
 * Captures a validated snapshot of what a sorter port is attached to, either a belt slot with a
 * sampled point on its cargo path or a building slot with its pose and owning component. TryRead
 * checks that the entity is live, then takes the belt branch or the building branch. Each branch
 * cross-checks pool ids against the entity before it builds an Endpoint. SameAs later compares two
 * snapshots field by field, so any change to the entity, path, belt or slot pose shows up as a
 * mismatch.
 */
using SorterReverser.Core;
using UnityEngine;

namespace SorterReverser.Game
{
    internal readonly struct Endpoint
    {
        internal readonly Port Port;
        internal readonly EFactoryIOTargetType Type;
        internal readonly int Component;
        internal readonly short Offset;
        /// <summary>
        /// Zero for building endpoints, because the id is taken from the cargo path, which only
        /// belt endpoints carry.
        /// </summary>
        internal readonly int PathId;
        /// <summary>
        /// Index into the path's point arrays, or -1 for building endpoints.
        /// </summary>
        internal readonly int Sample;
        internal readonly Vector3 SamplePosition;
        private readonly Quaternion sampleRotation;
        /// <summary>
        /// These private copies are read only by SameAs, where they detect a change to the entity,
        /// belt or slot pose after the snapshot was taken.
        /// </summary>
        private readonly EntityData entity; private readonly CargoPath cargoPath; private readonly int pathLength; private readonly BeltComponent belt; private readonly Pose buildingSlot;

        private Endpoint(Port port, EFactoryIOTargetType type, int component, short offset, EntityData entity, Pose buildingSlot = default, CargoPath cargoPath = null, BeltComponent belt = default, int sample = -1)
        { Port=port; Type=type; Component=component; Offset=offset; this.entity=entity; this.buildingSlot=buildingSlot;
          this.cargoPath=cargoPath; this.belt=belt; Sample=sample; PathId=cargoPath?.id??0; pathLength=cargoPath?.pathLength??0;
          // Indexing by sample only happens when a path is passed, and TryRead passes one only
          // after checking sample against both point arrays.
          SamplePosition=cargoPath!=null?cargoPath.pointPos[sample]:default; sampleRotation=cargoPath!=null?cargoPath.pointRot[sample]:default; }
        /// <summary>
        /// Ors the target type into the component id; the 24-bit cap at the end of TryRead keeps
        /// Component inside the low 24 bits.
        /// </summary>
        internal uint TypedId => (uint)Type | (uint)Component;
        internal byte PoseType => (byte)(Type==EFactoryIOTargetType.Belt? 0:1);
        /// <summary>
        /// True when the entity owns an assembler, lab, station, ejector or silo component.
        /// </summary>
        internal bool CareNeeds => entity.assemblerId>0 || entity.labId>0 || entity.stationId>0 || entity.ejectorId>0 || entity.siloId>0;
        internal int ProtoId => entity.protoId; internal int GeneratorId => entity.powerGenId;
        /// <summary>
        /// Uses reference identity for the path, so a replacement path object with the same id and
        /// length still counts as a change.
        /// </summary>
        internal bool SameAs(Endpoint other) => Port.Entity==other.Port.Entity && Port.Slot==other.Port.Slot && TypedId==other.TypedId && Offset==other.Offset && PathId==other.PathId && Sample==other.Sample
            && entity.protoId==other.entity.protoId && entity.modelIndex==other.entity.modelIndex && entity.pos.Equals(other.entity.pos) && entity.rot.Equals(other.entity.rot) && entity.tilt.Equals(other.entity.tilt)
            && ReferenceEquals(cargoPath,other.cargoPath) && pathLength==other.pathLength && belt.Equals(other.belt) && SamplePosition.Equals(other.SamplePosition) && sampleRotation.Equals(other.sampleRotation)
            && buildingSlot.position.Equals(other.buildingSlot.position) && buildingSlot.rotation.Equals(other.buildingSlot.rotation);
        public override string ToString() => Type==EFactoryIOTargetType.Belt ? $"{Port} {Type}#{Component} path={PathId} sample={Sample} offset={Offset}" : $"{Port} {Type}#{Component}";

        internal static bool TryRead(PlanetFactory factory, Port port, short offset,
                                     System.Func<int,PrefabDesc> resolveModel, out Endpoint endpoint, out string reason)
        {
            // Every failing return leaves this default value in place.
            endpoint=default;
            // Rejects ids outside the pool and freed slots whose stored id no longer matches their
            // index.
            if(!IsLive(factory,port.Entity)) { reason="entity is missing"; return false; }
            EntityData entity=factory.entityPool[port.Entity];
            // A positive beltId selects the belt branch; every other entity is handled as a
            // building.
            if(entity.beltId>0)
            {
                CargoTraffic traffic=factory.cargoTraffic;
                // Only slots 4 through 11 are accepted on belts.
                if(port.Slot<4 || port.Slot>=12 || traffic==null || !Has(traffic.beltPool,entity.beltId)) { reason="not an existing belt sorter slot"; return false; }
                BeltComponent belt=traffic.beltPool[entity.beltId];
                // Requires the belt and entity to point back at each other, and the path id to lie
                // below pathCursor, so stale pool entries are rejected.
                if(belt.id!=entity.beltId || belt.entityId!=entity.id || belt.segPathId>=traffic.pathCursor || !Has(traffic.pathPool,belt.segPathId)) { reason="belt/path ownership does not match"; return false; }
                CargoPath path=traffic.pathPool[belt.segPathId];
                int sample;
                // The path must list this belt. The sample from TryKeepBeltSample must fall inside
                // both point arrays and hold only finite values.
                if(path==null || path.id!=belt.segPathId || path.belts==null || !path.belts.Contains(belt.id) ||
                   !VanillaRules.TryKeepBeltSample(belt.segIndex,belt.segLength,belt.segPivotOffset,path.pathLength,offset,out sample) ||
                   path.pointPos==null || path.pointRot==null || sample>=path.pointPos.Length || sample>=path.pointRot.Length || !IsFinite(path.pointPos[sample]) || !IsFinite(path.pointRot[sample]))
                { reason="the stored belt sample is outside its original segment or would be clamped"; return false; }
                endpoint=new Endpoint(port,EFactoryIOTargetType.Belt,belt.id,offset,entity,default,path,belt,sample);
            }
            else
            {
                // resolveModel is supplied by the caller; a null model or null slotPoses fails the
                // next check.
                PrefabDesc model=resolveModel(entity.modelIndex);
                // Only power generators may keep a nonzero offset; every other building slot needs
                // offset 0.
                if(model?.slotPoses==null || port.Slot<0 || port.Slot>=model.slotPoses.Length || (entity.powerGenId<=0 && offset!=0)) { reason="not an original building sorter slot with zero offset"; return false; }
                if(model.multiLevel && !model.multiLevelAllowPortsOrSlots)
                {
                    // Only the middle out value is checked; any nonzero result rejects the slot.
                    factory.ReadObjectConn(entity.id,14,out bool _,out int result,out int _);
                    if(result!=0) { reason="the original slot is disabled above the base level"; return false; }
                }
                Pose pose=model.slotPoses[port.Slot];
                if(!IsFinite(pose.position)||!IsFinite(pose.rotation)) { reason="the original building slot pose is invalid"; return false; }
                // The branch order matters when an entity carries several component ids: the
                // assembler is tried first, and storage is taken only when no assembler, ejector,
                // silo or battle base id is set.
                if(entity.assemblerId>0 && model.isAssembler && Has(factory.factorySystem.assemblerPool,entity.assemblerId))
                {
                    AssemblerComponent assembler=factory.factorySystem.assemblerPool[entity.assemblerId];
                    if(assembler.id!=entity.assemblerId || assembler.entityId!=entity.id) { reason="assembler ownership does not match"; return false; }
                    endpoint=new Endpoint(port,EFactoryIOTargetType.AssemblerRecipe,assembler.id,0,entity,pose);
                }
                else if(entity.storageId>0 && entity.assemblerId==0 && entity.ejectorId==0 && entity.siloId==0 && entity.battleBaseId==0 && model.isStorage && Has(factory.factoryStorage?.storagePool,entity.storageId))
                {
                    StorageComponent storage=factory.factoryStorage.storagePool[entity.storageId];
                    if(storage==null || storage.id!=entity.storageId || storage.entityId!=entity.id) { reason="storage ownership does not match"; return false; }
                    endpoint=new Endpoint(port,EFactoryIOTargetType.Storage,storage.id,0,entity,pose);
                }
                else if(entity.ejectorId>0 && model.isEjector && Has(factory.factorySystem.ejectorPool,entity.ejectorId))
                {
                    EjectorComponent ejector=factory.factorySystem.ejectorPool[entity.ejectorId];
                    if(ejector.id!=entity.ejectorId || ejector.entityId!=entity.id) { reason="ejector ownership does not match"; return false; }
                    endpoint=new Endpoint(port,EFactoryIOTargetType.Ejector,ejector.id,0,entity,pose);
                }
                else if(entity.siloId>0 && model.isSilo && Has(factory.factorySystem.siloPool,entity.siloId))
                {
                    SiloComponent silo=factory.factorySystem.siloPool[entity.siloId];
                    if(silo.id!=entity.siloId || silo.entityId!=entity.id) { reason="silo ownership does not match"; return false; }
                    endpoint=new Endpoint(port,EFactoryIOTargetType.Silo,silo.id,0,entity,pose);
                }
                else if(entity.stationId>0 && model.isStation && Has(factory.transport?.stationPool,entity.stationId))
                {
                    StationComponent station=factory.transport.stationPool[entity.stationId];
                    // Collector and vein-collector stations are rejected even when ownership
                    // matches.
                    if(station==null || station.id!=entity.stationId || station.entityId!=entity.id || station.isCollector || station.isVeinCollector) { reason="station ownership or sorter ports are invalid"; return false; }
                    endpoint=new Endpoint(port,EFactoryIOTargetType.Station,station.id,0,entity,pose);
                }
                else if(entity.labId>0 && model.isLab && Has(factory.factorySystem.labPool,entity.labId))
                {
                    LabComponent lab=factory.factorySystem.labPool[entity.labId];
                    if(lab.id!=entity.labId || lab.entityId!=entity.id) { reason="lab ownership does not match"; return false; }
                    endpoint=new Endpoint(port,EFactoryIOTargetType.Lab,lab.id,0,entity,pose);
                }
                else if(entity.powerGenId>0 && model.isPowerGen && Has(factory.powerSystem?.genPool,entity.powerGenId))
                {
                    PowerGeneratorComponent gen=factory.powerSystem.genPool[entity.powerGenId];
                    // fuelMask must be a valid index into ItemProto.fuelNeeds, so it has to be
                    // above 0 and below that array's length; gamma generators are refused.
                    if(gen.id!=entity.powerGenId || gen.entityId!=entity.id || gen.gamma || gen.fuelMask<=0 || gen.fuelMask>=ItemProto.fuelNeeds.Length) { reason="generator does not support paired fuel transfer"; return false; }
                    endpoint=new Endpoint(port,EFactoryIOTargetType.FuelGenerator,gen.id,0,entity,pose);
                }
                else { reason="this building has no proven reversible sorter port"; return false; }
            }
            // Applies to both branches, since every path that reaches here has built an endpoint.
            if(endpoint.Component>0xffffff) { reason="typed component ID exceeds vanilla's 24-bit range"; return false; }
            // An empty reason marks success, so callers read reason only after a false return.
            reason=string.Empty; return true;
        }
        /// <summary>
        /// Treats id 0 and negative ids as absent; with a pool of length 10, ids 1 through 9 pass
        /// and 10 fails.
        /// </summary>
        internal static bool Has<T>(T[] pool,int id) => pool!=null && id>0 && id<pool.Length;
        internal static bool IsLive(PlanetFactory factory,int id) => Has(factory.entityPool,id) && factory.entityPool[id].id==id;
        internal static bool IsFinite(Vector3 v) => Finite(v.x)&&Finite(v.y)&&Finite(v.z);
        internal static bool IsFinite(Quaternion q) => Finite(q.x)&&Finite(q.y)&&Finite(q.z)&&Finite(q.w);
        /// <summary>
        /// Rejects NaN and both infinities; every other float value passes.
        /// </summary>
        private static bool Finite(float f) => !float.IsInfinity(f) && !float.IsNaN(f);
    }
}
