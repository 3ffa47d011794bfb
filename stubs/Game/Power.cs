// Stand-in for the game's power system (plain, global namespace): generators, consumers, networks and
// their nodes. The game's power simulation is not rebuilt.
using System.Collections.Generic;
using UnityEngine;

public struct PowerGeneratorComponent {
    public int id, entityId;
    public bool gamma;
    public short fuelMask;
}

public struct PowerConsumerComponent {
    public int id, entityId, networkId;
    public Vector3 plugPos;
    public float plugAlt;
}

/// <summary>A row of the node pool: which network a power node belongs to.</summary>
public struct PowerNodeComponent {
    public int id, networkId;
}

public static class PowerNetworkStructures {
    public class Node {
        public int id;
        public float x, y, z, coverRadius2;
        /// <summary>Consumer ids this node supplies, ascending.</summary>
        public List<int> consumers;
    }
}

public class PowerNetwork {
    public int id;
    /// <summary>Ordered by node id.</summary>
    public List<PowerNetworkStructures.Node> nodes;
    /// <summary>Consumer ids, ascending.</summary>
    public List<int> consumers;
}

public class PowerSystem {
    public PlanetFactory factory;
    public PlanetData planet;
    public PowerGeneratorComponent[] genPool;
    public PowerConsumerComponent[] consumerPool;
    public int consumerCursor;
    public PowerNodeComponent[] nodePool;
    /// <summary>Slot 0 is the fallback network without nodes.</summary>
    public PowerNetwork[] netPool;
    public int netCursor;
}
