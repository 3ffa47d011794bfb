/*
 * Wraps an int array as a connection table and addresses ports as entity and slot, with 16 cells
 * per entity.
 */
namespace SorterReverser.Core;

internal sealed class ArrayConnections : IConnectionTable {
    private readonly int[] cells;
    internal ArrayConnections(int[] cells) { this.cells = cells; }
    public int Length => cells.Length;
    public int Read(int index) => cells[index];
    public void Write(int index, int value) { cells[index] = value; }
}

internal readonly struct Port {
    internal readonly int Entity, Slot;
    internal Port(int entity, int slot) { Entity = entity; Slot = slot; }
    /// <summary>
    /// Distinct ports need slots 0 to 15 within their entity's block; for example, entity 5, slot 2
    /// gives cell 82.
    /// </summary>
    internal int Index => Entity * ConnectionPlan.SlotsPerEntity + Slot;
    public override string ToString() => $"{Entity}:{Slot}";
}
