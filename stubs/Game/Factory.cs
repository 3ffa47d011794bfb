// Stand-in for the game's planet factory (plain, global namespace): the planet, its factory with entity,
// connection, animation and sign pools, the factory system with sorters and the buildings they serve,
// storage, stations, belts and cargo paths. The game's simulation of these is not rebuilt.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlanetData {
    public int id;
    public float realRadius;
    public bool factoryLoaded;
    public PlanetFactory factory;
    public PlanetPhysics physics;
    public FactoryModel factoryModel;
}

/// <summary>The game's block container; only its presence is read.</summary>
public class BlockContainer { }

public struct SimpleHash {
    public int bits;
    /// <summary>Spatial hash bits of the 4-unit cell that holds the position.</summary>
    public void InitHashBits(float x, float y, float z) {
        bits = ((int)Math.Floor(x / 4f) * 73856093) ^ ((int)Math.Floor(y / 4f) * 19349663) ^ ((int)Math.Floor(z / 4f) * 83492791);
    }
}

public struct EntityData {
    public int id;
    public short protoId, modelIndex;
    public int modelId, colliderId, mmblockId, audioId, warningId, hashAddress, powerConId;
    public int beltId, inserterId, assemblerId, storageId, ejectorId, siloId, stationId, labId, powerGenId, battleBaseId;
    public Vector3 pos;
    public Quaternion rot;
    public float alt, tilt;
    public SimpleHash simpleHash;
}

public struct AnimData {
    public uint state;
    public float time, prepare_length;
}

public struct SignData {
    public float x, y, z, size;
    /// <summary>Places the sign above the entity: height along its up axis.</summary>
    public void Reset(Vector3 pos, Quaternion rot, float height, float size) {
        Vector3 anchor = pos + rot * Vector3.up * height;
        x = anchor.x; y = anchor.y; z = anchor.z;
        this.size = size;
    }
}

public class PlanetFactory {
    public const int SlotsPerEntity = 16;
    public int index, planetId;
    public PlanetData planet;
    public GameData gameData;
    public EntityData[] entityPool;
    public int entityCursor = 1, entityRecycleCursor;
    public int[] entityRecycle;
    /// <summary>16 cells an entity: other entity in bits 0-23, its slot in bits 24-27, bit 29 when this side is input.</summary>
    public int[] entityConnPool;
    public AnimData[] entityAnimPool;
    public SignData[] entitySignPool;
    public FactorySystem factorySystem;
    public FactoryStorage factoryStorage;
    public PlanetTransport transport;
    public CargoTraffic cargoTraffic;
    public PowerSystem powerSystem;
    public HashSystem hashSystemStatic;
    public BlockContainer blockContainer;

    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot) {
        int cell = entityConnPool[objId * SlotsPerEntity + slot];
        isOutput = cell != 0 && (cell & (1 << 29)) == 0;
        otherObjId = cell & 0xFFFFFF;
        otherSlot = (cell >> 24) & 15;
    }

    /// <summary>Removes an entity, its sorter component and its links at both ends; its id is recycled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id, bool replace) {
        if (entityPool[id].inserterId > 0) factorySystem.RemoveInserterComponent(entityPool[id].inserterId);
        for (int slot = 0; slot < SlotsPerEntity; slot++) {
            ReadObjectConn(id, slot, out _, out int other, out int otherSlot);
            if (other != 0) entityConnPool[other * SlotsPerEntity + otherSlot] = 0;
            entityConnPool[id * SlotsPerEntity + slot] = 0;
        }
        entityPool[id] = default;
        entityRecycle[entityRecycleCursor++] = id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradeEntityWithComponents(int id, ItemProto newProto) {
        entityPool[id].protoId = (short)newProto.ID;
    }

    /// <summary>Stores a new entity under a recycled id, else the next free one, and answers that id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddEntityData(EntityData entity) {
        int id = entityRecycleCursor > 0 ? entityRecycle[--entityRecycleCursor] : entityCursor++;
        entity.id = id;
        entityPool[id] = entity;
        return id;
    }

    /// <summary>Releases the factory's data when its planet unloads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Free() {
        planet.factoryLoaded = false;
        entityPool = null;
        entityConnPool = null;
        entityAnimPool = null;
        entitySignPool = null;
    }
}

public enum EInserterStage { Picking, Sending, Inserting, Returning }

/// <summary>A target's kind sits above bit 24 of a typed id, its component id below.</summary>
public enum EFactoryIOTargetType {
    None = 0, Belt = 1 << 24, AssemblerRecipe = 2 << 24, Storage = 3 << 24, Ejector = 4 << 24, Silo = 5 << 24,
    Station = 6 << 24, Lab = 7 << 24, FuelGenerator = 8 << 24
}

public struct InserterComponent {
    public int id, entityId, pcId, grade, filter;
    public bool bidirectional, careNeeds;
    public EInserterStage stage;
    public int time, itemId, itemCount, itemInc, stackCount;
    public short pickOffset, insertOffset;
    public int pickTarget, insertTarget;
    public uint pickTargetTypedId, insertTargetTypedId;

    public void SetPickTarget(int objId, EntityData[] entityPool) {
        pickTarget = objId;
        pickTargetTypedId = TypedId(objId, entityPool);
    }

    public void SetInsertTarget(int objId, EntityData[] entityPool) {
        insertTarget = objId;
        insertTargetTypedId = TypedId(objId, entityPool);
    }

    /// <summary>The target's kind and component, tried in the order belt, assembler, storage, ejector, silo,
    /// station, lab, generator.</summary>
    static uint TypedId(int objId, EntityData[] entityPool) {
        if (objId <= 0 || objId >= entityPool.Length) return 0;
        EntityData e = entityPool[objId];
        (EFactoryIOTargetType type, int component) target =
            e.beltId > 0 ? (EFactoryIOTargetType.Belt, e.beltId)
            : e.assemblerId > 0 ? (EFactoryIOTargetType.AssemblerRecipe, e.assemblerId)
            : e.storageId > 0 && e.ejectorId == 0 && e.siloId == 0 && e.battleBaseId == 0 ? (EFactoryIOTargetType.Storage, e.storageId)
            : e.ejectorId > 0 ? (EFactoryIOTargetType.Ejector, e.ejectorId)
            : e.siloId > 0 ? (EFactoryIOTargetType.Silo, e.siloId)
            : e.stationId > 0 ? (EFactoryIOTargetType.Station, e.stationId)
            : e.labId > 0 ? (EFactoryIOTargetType.Lab, e.labId)
            : e.powerGenId > 0 ? (EFactoryIOTargetType.FuelGenerator, e.powerGenId)
            : (EFactoryIOTargetType.None, 0);
        return (uint)target.type | (uint)target.component;
    }
}

public struct InserterPose {
    public Vector3 pos2;
    public Quaternion rot2;
    /// <summary>End kinds: 0 for a belt, 1 for a building.</summary>
    public byte t1, t2;
}

public struct AssemblerComponent { public int id, entityId; }
public struct EjectorComponent { public int id, entityId; }
public struct SiloComponent { public int id, entityId; }
public struct LabComponent { public int id, entityId; }

public class FactorySystem {
    public PlanetFactory factory;
    public PlanetData planet;
    public InserterComponent[] inserterPool;
    public InserterPose[] inserterPosePool;
    public AssemblerComponent[] assemblerPool;
    public EjectorComponent[] ejectorPool;
    public SiloComponent[] siloPool;
    public LabComponent[] labPool;

    public void SetInserterPickTarget(int inserterId, int objId, int offset) {
        inserterPool[inserterId].SetPickTarget(objId, factory.entityPool);
        inserterPool[inserterId].pickOffset = (short)offset;
        inserterPosePool[inserterId].t1 = EndKind(objId);
    }

    public void SetInserterInsertTarget(int inserterId, int objId, int offset) {
        inserterPool[inserterId].SetInsertTarget(objId, factory.entityPool);
        inserterPool[inserterId].insertOffset = (short)offset;
        EntityData e = factory.entityPool[objId];
        inserterPool[inserterId].careNeeds = e.assemblerId > 0 || e.labId > 0 || e.stationId > 0 || e.ejectorId > 0 || e.siloId > 0;
        inserterPosePool[inserterId].t2 = EndKind(objId);
    }

    byte EndKind(int objId) => (byte)(factory.entityPool[objId].beltId > 0 ? 0 : 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveInserterComponent(int id) {
        inserterPool[id] = default;
        inserterPosePool[id] = default;
    }
}

public class StorageComponent { public int id, entityId; }
public class FactoryStorage { public StorageComponent[] storagePool; }
public class StationComponent { public int id, entityId; public bool isCollector, isVeinCollector; }
public class PlanetTransport { public StationComponent[] stationPool; }

public struct BeltComponent {
    public int id, entityId, segPathId, segIndex, segLength, segPivotOffset;
}

public class CargoPath {
    public int id, pathLength;
    public Vector3[] pointPos;
    public Quaternion[] pointRot;
    public List<int> belts;
}

public class CargoTraffic {
    public BeltComponent[] beltPool;
    public CargoPath[] pathPool;
    public int pathCursor;
}
