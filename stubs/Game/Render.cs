// Stand-in for the game's factory rendering rows (plain, global namespace): GPU instance rows of each model,
// the sorters' end rows and the power-consumer disks. Nothing is drawn; the rows and buffers hold the data.
using UnityEngine;

public class FactoryModel {
    public PlanetData planet;
    public GPUInstancingManager gpuiManager;
    public PowerSystemRenderer powerSystemRenderer;
}

public struct GPUOBJECT {
    public int objId;
    public float posx, posy, posz, rotx, roty, rotz, rotw;
}

/// <summary>A sorter's end row: end position and rotation, and the two end kinds.</summary>
public struct ADDPOSE {
    public float px, py, pz, rx, ry, rz, rw;
    public uint t1, t2;
}

public class InstanceRenderer {
    public GPUInstancingManager manager;
    public PrefabDesc objectDesc;
    public bool isPrebuild;
    public GPUOBJECT[] instPool;
    public int instCursor;
}

public class InserterRenderer : InstanceRenderer {
    public ADDPOSE[] pose2Pool;
}

public class GPUInstancingManager {
    public PlanetFactory activeFactory;
    /// <summary>Indexed by model index.</summary>
    public InstanceRenderer[] objectRenderers;

    /// <summary>Rewrites an instance row from pos and rot and, for a sorter, its end row from the sorter's
    /// current pose.</summary>
    public int AlterModel(int modelIndex, int modelId, int objId, Vector3 pos, Quaternion rot, bool setBuffer) {
        InstanceRenderer renderer = objectRenderers[modelIndex];
        ref GPUOBJECT row = ref renderer.instPool[modelId];
        row.posx = pos.x; row.posy = pos.y; row.posz = pos.z;
        row.rotx = rot.x; row.roty = rot.y; row.rotz = rot.z; row.rotw = rot.w;
        if (renderer is InserterRenderer sorters) {
            InserterPose pose = activeFactory.factorySystem.inserterPosePool[activeFactory.entityPool[objId].inserterId];
            sorters.pose2Pool[modelId] = new ADDPOSE {
                px = pose.pos2.x, py = pose.pos2.y, pz = pose.pos2.z,
                rx = pose.rot2.x, ry = pose.rot2.y, rz = pose.rot2.z, rw = pose.rot2.w,
                t1 = pose.t1, t2 = pose.t2
            };
        }
        return modelId;
    }
}

public struct PowerDiskRD {
    public float x, y, z;
    public uint netId;
}

public class PowerSystemRenderer {
    public PowerSystem powerSystem;
    /// <summary>Indexed by consumer id, uploaded to consumerBuffer.</summary>
    public PowerDiskRD[] consumerArr;
    public ComputeBuffer consumerBuffer;
}
