// Stand-in for the game's prototype tables (plain, global namespace): LDB with its item, model and signal
// sets, and the prefab description of a model.
using System;
using UnityEngine;

public static class LDB {
    public static ProtoSet<ItemProto> items;
    public static ModelProtoSet models;
    public static ProtoSet<SignalProto> signals;
}

public class Proto {
    public int ID;
    public string name;
}

public class ProtoSet<T> where T : Proto {
    public T[] dataArray;
    /// <summary>The proto with that ID, or null when there is none.</summary>
    public T Select(int id) => dataArray == null ? null : Array.Find(dataArray, proto => proto != null && proto.ID == id);
}

public class ModelProtoSet : ProtoSet<ModelProto> {
    /// <summary>Indexed by model ID.</summary>
    public ModelProto[] modelArray;
}

public class ItemProto : Proto {
    /// <summary>Fuel item lists, indexed by a generator's fuel mask.</summary>
    public static int[][] fuelNeeds = new int[0][];
}

public class ModelProto : Proto {
    public string PrefabPath;
    public PrefabDesc prefabDesc;
}

public class SignalProto : Proto {
    public string IconPath;
    public Sprite iconSprite;
}

public enum EAddonType { None, Belt, Storage }

public class PrefabDesc {
    public Pose[] slotPoses;
    public bool multiLevel, multiLevelAllowPortsOrSlots;
    public bool isAssembler, isStorage, isEjector, isSilo, isStation, isLab, isPowerGen, isInserter, isPowerConsumer, hasAudio;
    public int inserterGrade, minimapType;
    public EAddonType addonType;
    public ColliderData[] colliders;
    public float signHeight, signSize;
}
