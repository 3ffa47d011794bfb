using System.Linq;
using SorterReverser.Example;
using Xunit;

namespace SorterReverser.Tests;

/// <summary>The start: the player flips the idle box-to-box sorter through the button and the dialog.</summary>
public class ReverseTest : GameTest {
    [Fact]
    public void FlippingAnIdleSorterSwapsEveryRecordAndFlippingAgainRestoresThem() {
        World.Load();
        Sorter s = World.Main;
        Records first = Read(s);

        Flip(s);
        Records flipped = Read(s);
        Assert.Contains("[tip] Direction reversed", Output);
        Assert.Equal((s.Insert, s.Pick), (flipped.Sorter.pickTarget, flipped.Sorter.insertTarget));
        Assert.Equal((first.Sorter.insertTargetTypedId, first.Sorter.pickTargetTypedId),
            (flipped.Sorter.pickTargetTypedId, flipped.Sorter.insertTargetTypedId));
        Assert.Equal(Factory.entityPool[s.Pick].storageId, (int)(flipped.Sorter.insertTargetTypedId & 0xFFFFFF));
        Assert.Equal((first.Cells[1] & ~(1 << 29), first.Cells[0] | (1 << 29)), (flipped.Cells[0], flipped.Cells[1]));
        Assert.Equal(4, first.Cells.Zip(flipped.Cells).Count(pair => pair.First != pair.Second));
        Assert.Equal(first.Pose.pos2, flipped.Entity.pos);
        Assert.Equal(first.Entity.pos, flipped.Pose.pos2);
        Assert.Equal((first.Pose.t1, first.Pose.t2), (flipped.Pose.t2, flipped.Pose.t1));
        Assert.NotEqual(first.Entity.hashAddress >> 22, flipped.Entity.hashAddress >> 22);
        Assert.Equal(s.Entity, flipped.HashSlot);
        Assert.Equal(flipped.Entity.pos, flipped.Consumer.plugPos);
        Assert.Equal(flipped.Entity.pos.x, flipped.Disk.x);
        Assert.Equal(first.Collider.pos.x, flipped.Collider.pos.x, 3);
        Assert.NotEqual(first.Collider.q, flipped.Collider.q);
        var sign = new SignData();
        sign.Reset(flipped.Entity.pos, flipped.Entity.rot, World.SignHeight, 1f);
        Assert.Equal((sign.x, sign.y, sign.z), (flipped.Sign.x, flipped.Sign.y, flipped.Sign.z));
        Assert.Equal(flipped.Entity.pos + flipped.Entity.pos.normalized * World.SignHeight, flipped.Warning.localPos);
        Assert.Equal((flipped.Entity.pos.x, flipped.Entity.rot.w, flipped.Pose.pos2.x), (flipped.Row.posx, flipped.Row.rotw, flipped.End.px));

        Flip(s);
        Records back = Read(s);
        Assert.Equal(first with { Cells = null }, back with { Cells = null });
        Assert.Equal(first.Cells, back.Cells);
    }
}
