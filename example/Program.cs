/*
 * Plays the host: builds the loaded planet, loads the plug-in as BepInEx would, opens the sorter window,
 * clicks Flip and Reverse as the player, runs logic frames until the request ends, and prints the sorter
 * before and after, then unloads the plug-in.
 */
using System;
using SorterReverser.Example;

var world = new World();
world.Load();
Print("before", world);
world.Frame();
Console.WriteLine("[player] clicks " + world.FlipButton.transform.Find("Label").GetComponent<UnityEngine.UI.Text>().text);
world.FlipButton.onClick.Invoke();
Console.WriteLine("[player] clicks Reverse");
UIMessageBox.messageStack[^1].OnButton2Click();
for (int frame = 1; frame <= 10 && SorterReverser.Plugin.HasPendingReversal; frame++) world.LogicFrame();
Print("after", world);
Console.WriteLine("[host] unloads the plug-in");
world.Dispose();
Console.WriteLine("[host] hooks installed: " + SorterReverser.Plugin.LiveHooksInstalled);

static void Print(string when, World world) {
    InserterComponent sorter = world.Factory.factorySystem.inserterPool[world.Main.Inserter];
    EntityData body = world.Factory.entityPool[world.Main.Entity];
    InserterPose end = world.Factory.factorySystem.inserterPosePool[world.Main.Inserter];
    Console.WriteLine($"[sorter #{world.Main.Entity} {when}] picks from #{sorter.pickTarget}, inserts into #{sorter.insertTarget}; " +
        $"body at {body.pos}, end at {end.pos2}");
}
