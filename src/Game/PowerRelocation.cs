/*
 * Moves a sorter's power consumer to the network that covers its new plug position, and can undo
 * that move. TryPrepare validates the consumer and every network and node consumer list. It
 * projects the new plug position onto a contact sphere, picks the first network with a node
 * covering that point, and records a Membership for each consumer list that holds the consumer
 * before or must hold it after. Apply edits those lists and then writes the consumer fields.
 * Restore reverses the recorded edits in reverse order. MatchesBefore and MatchesAfter check pool
 * identity, the consumer record and every recorded list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SorterReverser.Game;

internal sealed class PowerRelocation {
    private readonly PowerSystem power;
    private readonly PowerNetwork[] networks;
    private readonly PowerConsumerComponent[] consumers;
    /// <summary>
    /// The cursor and radius, together with the pool arrays above, are captured at preparation;
    /// SamePools treats any change to them as a different system.
    /// </summary>
    private readonly int networkCursor;
    private readonly float planetRadius;
    private readonly PowerConsumerComponent before;
    private readonly PowerConsumerComponent after;
    /// <summary>
    /// Each consumer list appears at most once, because TryPrepare rejects a list it has already
    /// seen, so editing one list never shifts another entry's stored index.
    /// </summary>
    private readonly Membership[] memberships;
    private bool consumerAttempted;

    internal int ConsumerId => before.id;
    internal PowerConsumerComponent Before => before;
    internal PowerConsumerComponent After => after;

    private PowerRelocation(PowerSystem power, PowerConsumerComponent before,
                            PowerConsumerComponent after, Membership[] memberships) {
        this.power = power; networks = power.netPool; consumers = power.consumerPool;
        networkCursor = power.netCursor; planetRadius = power.planet.realRadius;
        this.before = before; this.after = after; this.memberships = memberships;
    }

    internal static bool TryPrepare(PowerSystem power, int consumerId, int sorterId,
        Vector3 oldPosition, Vector3 newPosition, out PowerRelocation plan,
        out string reason) {
        plan = null;
        // Set before validation so every early return carries it.
        reason = "sorter power consumer ownership or plug position is invalid";
        // The consumer slot must be live and below the cursor, and netCursor must be positive and
        // within netPool.
        if (!Endpoint.Has(power.consumerPool, consumerId)
            || consumerId >= power.consumerCursor
            || power.planet == null || power.netPool == null
            || power.netCursor <= 0 || power.netCursor > power.netPool.Length) {
            return false;
        }
        PowerConsumerComponent before = power.consumerPool[consumerId];
        float newAltitude = newPosition.magnitude;
        float oldAltitude = oldPosition.magnitude;
        // The contact sphere lies 0.2 above the planet's real radius.
        float contactRadius = power.planet.realRadius + 0.2f;
        // The stored consumer must belong to this sorter and sit in a valid network. It must carry
        // the old position, with an altitude within 0.001 of that position's length, and radii or
        // altitudes under 1 are rejected.
        if (before.id != consumerId || before.entityId != sorterId
            || before.networkId < 0 || before.networkId >= power.netCursor
            || !before.plugPos.Equals(oldPosition)
            || !Finite(before.plugAlt)
            || System.Math.Abs(before.plugAlt - oldAltitude) > 0.001f
            || !Finite(contactRadius) || contactRadius < 1f
            || !Finite(newAltitude) || newAltitude < 1f) {
            return false;
        }
        // Dividing by newAltitude/contactRadius scales the plug onto the contact sphere. For
        // example, altitude 201 and radius 200.2 multiply each coordinate by about 0.996, giving a
        // point at length 200.2.
        float altitudeRatio = newAltitude / contactRadius;
        var projected = new Vector3(
            newPosition.x / altitudeRatio,
            newPosition.y / altitudeRatio,
            newPosition.z / altitudeRatio);
        if (!Endpoint.IsFinite(projected)) return false;

        reason = "sorter consumer membership or power node topology is inconsistent";
        int selectedNetwork = 0;
        bool oldSeen = false;
        bool selectedSeen = false;
        var memberships = new List<Membership>();
        var lists = new HashSet<List<int>>();
        // Slot 0 is the fallback network and must have no nodes; later slots that are null or have
        // id 0 are skipped.
        for (int networkId = 0; networkId < power.netCursor; networkId++) {
            PowerNetwork network = power.netPool[networkId];
            if (networkId > 0 && (network == null || network.id == 0)) continue;
            // Each live network needs its own id, non-null lists, a consumer list not shared with
            // any list seen so far, and sorted order around the consumer. It must hold the
            // consumer exactly when it is the consumer's recorded network.
            if (network == null || network.id != networkId
                || network.nodes == null || network.consumers == null
                || !lists.Add(network.consumers)
                || !TryLocate(network.consumers, consumerId, out bool networkHas,
                              out int networkListIndex)
                || networkHas != (networkId == before.networkId)
                || (networkId == 0 && network.nodes.Count != 0)) {
                return false;
            }
            if (networkHas) oldSeen = true;
            int previousNodeId = 0;
            // Node ids must rise strictly and agree with the node pool and its network id.
            // Coordinates must be finite, the squared radius non-negative, and a node may hold the
            // consumer only if its network does.
            for (int nodeIndex = 0; nodeIndex < network.nodes.Count; nodeIndex++) {
                PowerNetworkStructures.Node node = network.nodes[nodeIndex];
                if (node == null || node.id <= previousNodeId
                    || !Endpoint.Has(power.nodePool, node.id)
                    || power.nodePool[node.id].id != node.id
                    || power.nodePool[node.id].networkId != networkId
                    || node.consumers == null || !lists.Add(node.consumers)
                    || !TryLocate(node.consumers, consumerId, out bool nodeHas,
                                  out int nodeListIndex)
                    || (nodeHas && !networkHas)
                    || !Finite(node.x) || !Finite(node.y) || !Finite(node.z)
                    || !Finite(node.coverRadius2) || node.coverRadius2 < 0f) {
                    return false;
                }
                previousNodeId = node.id;
                if (nodeHas) selectedSeen = true;
                bool covered = false;
                // Coverage is tested until a network is chosen and afterwards only within that
                // network, so the first covering network wins and all its covering nodes are
                // recorded. For example, a squared distance of 1.04 against coverRadius2 4 counts
                // as covered.
                if (selectedNetwork == 0 || selectedNetwork == networkId) {
                    float dx = projected.x - node.x;
                    float dy = projected.y - node.y;
                    float dz = projected.z - node.z;
                    covered = (dx * dx + dy * dy + dz * dz) <= node.coverRadius2;
                    if (covered) selectedNetwork = networkId;
                }
                // Nodes that neither hold nor gain the consumer are left out.
                if (nodeHas || covered) {
                    memberships.Add(new Membership(network, node, nodeIndex,
                        node.consumers, nodeListIndex, nodeHas, covered));
                }
            }
            // The consumer list of a network above 0 is recorded when that network held the
            // consumer or was chosen for it.
            if (networkId > 0 && (networkHas
                || selectedNetwork == networkId)) {
                memberships.Add(new Membership(network, null, -1,
                    network.consumers, networkListIndex, networkHas,
                    selectedNetwork == networkId));
            }
        }
        // The consumer must have been found in its network's list and, unless that network is 0,
        // in at least one node list.
        if (!oldSeen || (before.networkId != 0 && !selectedSeen)) return false;
        // Network 0's list is recorded when the consumer starts there, or when no node covers the
        // new point and it must go there.
        if (before.networkId == 0 || selectedNetwork == 0) {
            PowerNetwork fallback = power.netPool[0];
            if (!TryLocate(fallback.consumers, consumerId, out bool fallbackHas,
                           out int fallbackListIndex)) {
                return false;
            }
            memberships.Add(new Membership(fallback, null, -1,
                fallback.consumers, fallbackListIndex, fallbackHas,
                selectedNetwork == 0));
        }
        // Before and after differ only in plug position, altitude and network id.
        var after = before;
        after.plugPos = newPosition;
        after.plugAlt = newAltitude;
        after.networkId = selectedNetwork;
        plan = new PowerRelocation(power, before, after, memberships.ToArray());
        reason = string.Empty;
        return true;
    }

    internal bool MatchesBefore() => Matches(false);
    internal bool MatchesAfter() => Matches(true);
    /// <summary>
    /// Pools are compared by reference and the radius exactly; the consumer slot must still be live
    /// and below the cursor.
    /// </summary>
    private bool SamePools() =>
        power.netPool == networks && power.netCursor == networkCursor
        && power.consumerPool == consumers && power.planet != null
        && power.planet.realRadius.Equals(planetRadius)
        && Endpoint.Has(consumers, ConsumerId) && ConsumerId < power.consumerCursor;

    private bool Matches(bool afterMove) {
        if (!SamePools() || !consumers[ConsumerId].Equals(afterMove ? after : before)) {
            return false;
        }
        foreach (var membership in memberships) {
            if (!membership.Matches(power, ConsumerId, afterMove)) return false;
        }
        return true;
    }

    /// <summary>
    /// All insertions run before any removal, so if a removal throws, the consumer is still listed
    /// in its old place as well as its new one. Entries with equal Had and Has are never edited,
    /// only checked.
    /// </summary>
    internal void Apply() {
        if (!MatchesBefore()) throw new System.InvalidOperationException("Sorter power changed after preparation.");
        foreach (var membership in memberships) {
            if (!membership.Had && membership.Has) membership.Apply(ConsumerId);
        }
        foreach (var membership in memberships) {
            if (membership.Had && !membership.Has) membership.Apply(ConsumerId);
        }
        // Marked before the write so Restore knows the consumer fields may have changed.
        consumerAttempted = true;
        WriteConsumer(after);
    }

    /// <summary>
    /// Each entry is undone in its own try, so one failure does not stop the rest. The consumer is
    /// rewritten only if it holds exactly the before or after value, and the result also requires a
    /// full MatchesBefore.
    /// </summary>
    internal bool Restore() {
        bool restored = true;
        for (int index = memberships.Length - 1; index >= 0; index--) {
            try {
                if (!memberships[index].Restore(power, ConsumerId)) restored = false;
            } catch {
                restored = false;
            }
        }
        if (consumerAttempted) {
            try {
                if (!SamePools() || (!consumers[ConsumerId].Equals(before) && !consumers[ConsumerId].Equals(after))) {
                    restored = false;
                } else {
                    WriteConsumer(before);
                }
            } catch { restored = false; }
        }
        return MatchesBefore() && restored;
    }

    /// <summary>
    /// Writes only the three fields that differ between before and after.
    /// </summary>
    private void WriteConsumer(PowerConsumerComponent value) {
        ref var consumer = ref consumers[ConsumerId];
        consumer.plugPos = value.plugPos; consumer.plugAlt = value.plugAlt;
        consumer.networkId = value.networkId;
    }

    private static bool Finite(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Binary search plus neighbour checks: returns false unless the entries around the position
    /// are strictly below and above id, which rejects duplicates and local disorder. With [2,5,9],
    /// id 5 is present at index 1 and id 6 is absent with insert index 2; with [5,5], id 5 fails.
    /// </summary>
    private static bool TryLocate(List<int> list, int id, out bool present,
                                  out int index) {
        int found = list.BinarySearch(id);
        present = found >= 0;
        index = present ? found : ~found;
        return (index == 0 || list[index - 1] < id)
            && (index + (present ? 1 : 0) == list.Count
                || list[index + (present ? 1 : 0)] > id);
    }

    /// <summary>
    /// Snapshot of one consumer list and the consumer's position in it, plus the owning network
    /// and, for node lists, the node's slot, coordinates and radius.
    /// </summary>
    private sealed class Membership {
        private readonly PowerNetwork network;
        private readonly int networkId;
        private readonly PowerNetworkStructures.Node node;
        private readonly int nodeId;
        private readonly List<PowerNetworkStructures.Node> networkNodes;
        private readonly int nodeIndex;
        private readonly float nodeX, nodeY, nodeZ, nodeRadius;
        private readonly List<int> list;
        private readonly int index;
        /// <summary>
        /// List length at preparation; after the move the length should be one higher on a gain or
        /// one lower on a loss.
        /// </summary>
        private readonly int count;
        private bool attempted;
        internal bool Had { get; }
        internal bool Has { get; }
        internal Membership(PowerNetwork network, PowerNetworkStructures.Node node,
            int nodeIndex, List<int> list, int index, bool had, bool has) {
            this.network = network; networkId = network.id;
            this.node = node; nodeId = node?.id ?? 0;
            networkNodes = network.nodes; this.nodeIndex = nodeIndex;
            if (node != null) {
                nodeX = node.x; nodeY = node.y; nodeZ = node.z;
                nodeRadius = node.coverRadius2;
            }
            this.list = list; this.index = index; count = list.Count;
            Had = had; Has = has;
        }
        /// <summary>
        /// Network-level entries, where node is null, check the network's list reference. Node
        /// entries recheck the node's slot, pool record, coordinates, radius and list.
        /// </summary>
        internal bool Matches(PowerSystem power, int consumer, bool afterMove) {
            if (networkId >= power.netCursor || (uint)networkId >= (uint)power.netPool.Length
                || !ReferenceEquals(power.netPool[networkId], network)
                || network.id != networkId
                || !(node == null
                    ? network.consumers == list
                    : network.nodes == networkNodes
                      && nodeIndex < networkNodes.Count
                      && ReferenceEquals(networkNodes[nodeIndex], node)
                      && node.id == nodeId && Endpoint.Has(power.nodePool, nodeId)
                      && power.nodePool[nodeId].id == nodeId
                      && power.nodePool[nodeId].networkId == networkId
                      && node.x.Equals(nodeX) && node.y.Equals(nodeY)
                      && node.z.Equals(nodeZ)
                      && node.coverRadius2.Equals(nodeRadius)
                      && node.consumers == list)) {
                return false;
            }
            return MatchesList(consumer, afterMove);
        }
        private bool MatchesList(int consumer, bool afterMove) {
            bool expectedHas = afterMove ? Has : Had;
            // For example, a count of 3 with Had false and Has true expects 3 entries before the
            // move and 4 after, with the consumer at index.
            int expectedCount = count + (afterMove
                ? (Has ? 1 : 0) - (Had ? 1 : 0) : 0);
            return list.Count == expectedCount
                && TryLocate(list, consumer, out bool has, out int location)
                && has == expectedHas && location == index;
        }
        internal void Apply(int consumer) {
            attempted = true;
            // The index came from the binary search, so inserting there keeps the list sorted, and
            // removing there drops the consumer itself.
            if (Has) list.Insert(index, consumer); else list.RemoveAt(index);
        }
        internal bool Restore(PowerSystem power, int consumer) {
            // An entry that was never applied, or is already back in its before state, counts as
            // restored. Only a list exactly in its after state is reversed, and the result is
            // checked again.
            if (!attempted || Matches(power, consumer, false)) return true;
            if (!Matches(power, consumer, true)) return false;
            if (Had) list.Insert(index, consumer); else list.RemoveAt(index);
            return Matches(power, consumer, false);
        }
    }
}
