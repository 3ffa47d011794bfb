// Stand-in for the game's planet physics and static spatial hash (plain, global namespace): collider chunks
// addressed by collider id (chunk << 20 | slot), the collider bind computation, and the bucketed hash of
// static entities. The physics engine itself is not rebuilt.
using System;
using UnityEngine;

public enum EColliderShape { Sphere, Capsule, Box }
public enum EColliderUsage { Physics, Build, Tag }
public enum EObjectType { Entity, Prebuild, Vegetable, Vein }

public struct ColliderData {
    public EColliderShape shape;
    public EColliderUsage usage;
    public float radius;
    public Vector3 pos, ext;
    public Quaternion q;
    public EObjectType objType;
    public int objId, link, idType;

    /// <summary>This template placed on an object at pos and rot.</summary>
    public ColliderData BindToObject(int _objId, int _link, EObjectType _objType, Vector3 _pos, Quaternion _rot) {
        ColliderData bound = this;
        bound.pos = _pos + _rot * pos;
        bound.q = _rot * q;
        bound.objId = _objId;
        bound.link = _link;
        bound.objType = _objType;
        bound.idType = ((int)_objType << 28) | _objId;
        return bound;
    }
}

public class ColliderContainer {
    public ColliderData[] colliderPool;
    public int cursor;
}

public class PlanetPhysics {
    /// <summary>Chunks are latitude bands times longitude sectors.</summary>
    public const int ChunkBands = 8, ChunkSectors = 16;
    public PlanetData planet;
    public ColliderContainer[] colChunks;
    public bool isPlanetPhysicsColliderDirty;

    public ColliderData GetColliderData(int id) => colChunks[id >> 20].colliderPool[id & 0xFFFFF];

    public void SetColliderData(int id, ColliderData data) {
        colChunks[id >> 20].colliderPool[id & 0xFFFFF] = data;
        isPlanetPhysicsColliderDirty = true;
    }

    /// <summary>The chunk that holds a world position.</summary>
    public static int HashPhysBlock(Vector3 pos) {
        float radius = pos.magnitude;
        if (radius < 1e-3f) return 0;
        int band = Math.Clamp((int)((Math.Asin(Math.Clamp(pos.y / radius, -1f, 1f)) / Math.PI + 0.5) * ChunkBands), 0, ChunkBands - 1);
        int sector = Math.Clamp((int)((Math.Atan2(pos.z, pos.x) / (2 * Math.PI) + 0.5) * ChunkSectors), 0, ChunkSectors - 1);
        return band * ChunkSectors + sector;
    }
}

public class HashSystem {
    /// <summary>Cells of cellSize units map to buckets through bucketMap.</summary>
    public static float cellSize = 8f;
    public static int bucketCount = 64;
    public static int[] bucketMap = BuildMap();
    /// <summary>Bucket b owns [bucketOffsets[b], bucketOffsets[b + 1]) of hashPool and hashRecycle.</summary>
    public int[] hashPool, hashRecycle, bucketOffsets, bucketCursors, bucketRecycleCursors;

    static int[] BuildMap() {
        var map = new int[bucketCount * 8];
        for (int i = 0; i < map.Length; i++) map[i] = i % bucketCount;
        return map;
    }

    public int GetBucketIdxAtPoint(Vector3 pos) {
        int x = (int)Math.Floor(pos.x / cellSize), y = (int)Math.Floor(pos.y / cellSize), z = (int)Math.Floor(pos.z / cellSize);
        int cell = ((x * 73856093) ^ (y * 19349663) ^ (z * 83492791)) & int.MaxValue;
        return bucketMap[cell % bucketMap.Length];
    }
}
