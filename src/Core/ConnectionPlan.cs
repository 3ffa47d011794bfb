/*
 * Validates a sorter's two links in a flat connection table and prepares the exact cell changes
 * that swap its pick and insert ends. TryCreate checks the sorter row, decodes both links and
 * confirms that each far end points back. The constructor then snapshots all sixteen cells of the
 * sorter, pick and insert rows and derives the reversed image from that snapshot. Matches compares
 * the live rows with either image, and Apply pushes the four changed cells through a WriteJournal
 * so they can be undone.
 */
using System;

namespace SorterReverser.Core;


internal sealed class ConnectionPlan
{
    internal const int SlotsPerEntity = 16;
    internal const int PickSlot = 1;
    internal const int InsertSlot = 0;

    /// <summary>
    /// A link cell packs the other entity id in bits 0-23 and its slot in bits 24-27, and sets
    /// InputBit when encoded with output false; any other bit makes TryDecode reject the value.
    /// </summary>
    private const int IdMask = 0x00ffffff;
    private const int InputBit = 1 << 29;
    private const int ValidBits = IdMask | InputBit | (15 << 24);

    private readonly IConnectionTable table;
    private readonly int[] rows;
    private readonly int[] before, writes, after;
    internal int Sorter => rows[0];
    internal Port Pick { get; }
    internal Port Insert { get; }

    private ConnectionPlan(
        IConnectionTable table, int sorter, Port pick, Port insert)
    {
        this.table = table;
        Pick = pick; Insert = insert;
        rows = [sorter, pick.Entity, insert.Entity];
        before = new int[rows.Length * SlotsPerEntity];
        for (var row=0; row<rows.Length; ++row)
            for (var slot=0; slot<SlotsPerEntity; ++slot)
                before[row*SlotsPerEntity+slot] =
                    table.Read(rows[row]*SlotsPerEntity+slot);
        // Snapshot positions of the four changed cells: row 0 is the sorter, row 1 the pick entity
        // and row 2 (offset 32) the insert entity.
        writes = [PickSlot, SlotsPerEntity+Pick.Slot,
                  InsertSlot, 2*SlotsPerEntity+Insert.Slot];
        after = (int[])before.Clone();
        // Afterwards the sorter picks from the old insert port and inserts into the old pick port,
        // and each far end's backlink swaps its sorter slot and input flag, so the result passes
        // the same checks TryCreate applies.
        after[writes[0]] = Encode(Insert, false);
        after[writes[1]] = Encode(new Port(sorter, InsertSlot), false);
        after[writes[2]] = Encode(Pick, true);
        after[writes[3]] = Encode(new Port(sorter, PickSlot), true);
    }

    internal static bool TryCreate(
        IConnectionTable table, int sorter,
        out ConnectionPlan plan, out GraphError error)
    {
        plan = null;
        if (!HasRow(table, sorter)) { error = GraphError.InvalidSorter; return false; }
        if (!TryDecode(
                table.Read(new Port(sorter, PickSlot).Index),
                false, out var pick) ||
            pick.Entity == sorter || !HasRow(table, pick.Entity)) {
            error = GraphError.InvalidPick; return false;
        }
        if (!TryDecode(
                table.Read(new Port(sorter, InsertSlot).Index),
                true, out var insert) ||
            insert.Entity == sorter || !HasRow(table, insert.Entity)) {
            error = GraphError.InvalidInsert; return false;
        }
        // Distinct entities keep the three snapshot rows unique and the four written cells apart.
        if (pick.Entity == insert.Entity) {
            error = GraphError.SameEndpoint; return false;
        }
        if (table.Read(pick.Index) != Encode(
                new Port(sorter, PickSlot), true)) {
            error = GraphError.PickBacklink; return false;
        }
        if (table.Read(insert.Index) != Encode(
                new Port(sorter, InsertSlot), false)) {
            error = GraphError.InsertBacklink; return false;
        }
        plan = new ConnectionPlan(table, sorter, pick, insert);
        error = GraphError.None;
        return true;
    }

    private static bool HasRow(IConnectionTable table, int entity) =>
        entity > 0 && entity <= IdMask &&
        (entity+1)*SlotsPerEntity <= table.Length;

    internal static int Encode(Port other, bool output)
    {
        if (other.Entity <= 0 || other.Entity > IdMask ||
            (uint)other.Slot >= SlotsPerEntity) throw new
            ArgumentOutOfRangeException(nameof(other));
        return other.Entity | (other.Slot << 24) | (output ? 0 : InputBit);
    }

    private static bool TryDecode(int value, bool output, out Port other)
    {
        other = new Port(value & IdMask, (value >> 24) & 0x0f);
        // An empty cell decodes to entity 0 and fails; output true demands InputBit clear, and
        // output false demands it set.
        return (value & ~ValidBits) == 0 && other.Entity != 0 &&
               (value & InputBit) == 0 == output;
    }

    private int Index(int cell) =>
        rows[cell/SlotsPerEntity]*SlotsPerEntity+ cell%SlotsPerEntity;

    internal bool Matches(bool reversed)
    {
        var expected = reversed ? after : before;
        for (var i=0; i<expected.Length; ++i)
            if (table.Read(Index(i)) != expected[i]) return false;
        return true;
    }

    internal void Apply(WriteJournal journal)
    {
        // All four cells are first cleared, each checked against the snapshot, so the second pass
        // can expect 0. Then the new pick pair (sorter slot 1 and its backlink) is written before
        // the new insert pair.
        foreach (var cell in writes)
            journal.Write(table, Index(cell), before[cell], 0);
        journal.Write(table, Index(writes[0]), 0, after[writes[0]]);
        journal.Write(table, Index(writes[3]), 0, after[writes[3]]);
        journal.Write(table, Index(writes[2]), 0, after[writes[2]]);
        journal.Write(table, Index(writes[1]), 0, after[writes[1]]);
    }
}
