/*
 * Shared by the tests that play through the plug-in: the example's world with the plug-in loaded behind
 * its build check, the console captured (the stand-in game prints its dialogs and tips there, BepInEx its
 * log), and the plug-in unloaded afterwards. Harmony patches and the game's statics are global, so tests
 * run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SorterReverser.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SorterReverser.Tests;

public abstract class GameTest : IDisposable {
    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new StringWriter();
    readonly Harmony harmony = new Harmony("SorterReverser.Tests");
    internal readonly World World;

    protected GameTest() {
        Console.SetOut(output);
        World = new World();
    }

    internal string Output => output.ToString();
    internal PlanetFactory Factory => World.Factory;
    internal ref InserterComponent Component(Sorter sorter) => ref Factory.factorySystem.inserterPool[sorter.Inserter];

    /// <summary>Shows the sorter in the window, runs a frame and clicks Flip.</summary>
    internal void Click(Sorter sorter) {
        World.Window.inserterId = sorter.Inserter;
        World.Frame();
        World.FlipButton.onClick.Invoke();
    }

    /// <summary>Flips the sorter through the button and the dialog's Reverse, then runs logic frames.</summary>
    internal void Flip(Sorter sorter, int frames = 2) {
        Click(sorter);
        UIMessageBox.messageStack[^1].OnButton2Click();
        Frames(frames);
    }

    internal void Frames(int count) {
        for (int i = 0; i < count; i++) World.LogicFrame();
    }

    internal string ButtonLabel => World.FlipButton.transform.Find("Label").GetComponent<Text>().text;

    /// <summary>Every record the reversal owns, read from the game.</summary>
    internal record Records(EntityData Entity, InserterComponent Sorter, InserterPose Pose, int[] Cells, int HashSlot,
        PowerConsumerComponent Consumer, ColliderData Collider, SignData Sign, WarningData Warning, GPUOBJECT Row, ADDPOSE End,
        PowerDiskRD Disk);

    internal Records Read(Sorter s) {
        EntityData e = Factory.entityPool[s.Entity];
        var renderer = (InserterRenderer)World.Planet.factoryModel.gpuiManager.objectRenderers[World.SorterModel];
        PowerSystemRenderer disks = World.Planet.factoryModel.powerSystemRenderer;
        int[] cells = new[] { s.Entity, s.Pick, s.Insert }.SelectMany(id => Factory.entityConnPool.Skip(id * 16).Take(16)).ToArray();
        return new Records(e, Component(s), Factory.factorySystem.inserterPosePool[s.Inserter], cells,
            HashAt(e.hashAddress),
            Factory.powerSystem.consumerPool[e.powerConId], World.Planet.physics.GetColliderData(e.colliderId),
            Factory.entitySignPool[s.Entity], World.Data.warningSystem.warningPool[e.warningId], renderer.instPool[e.modelId],
            renderer.pose2Pool[e.modelId], disks.consumerArr[e.powerConId]);
    }

    /// <summary>The entity id the static hash holds at an address (bucket above bit 22, slot below).</summary>
    internal int HashAt(int address) {
        HashSystem hash = Factory.hashSystemStatic;
        return hash.hashPool[hash.bucketOffsets[address >> 22] + (address & 0x3FFFFF)];
    }

    /// <summary>Patches a game method with one of the test's static methods, until the test ends.</summary>
    internal void Patch(Type type, string method, string hook, bool prefix = true) {
        var patch = new HarmonyMethod(GetType().GetMethod(hook, BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.Low };
        harmony.Patch(AccessTools.DeclaredMethod(type, method), prefix: prefix ? patch : null, postfix: prefix ? null : patch);
    }

    /// <summary>The plug-in's discard setting, as the configuration manager changes it.</summary>
    internal ConfigEntry<bool> Discard =>
        ((ConfigFile)typeof(BaseUnityPlugin).GetProperty("Config", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(World.Plugin))
            .Bind("General", "DiscardHeldCargoOnReverse", false, "");

    public void Dispose() {
        harmony.UnpatchAll(harmony.Id);
        World.Dispose();
        Console.SetOut(console);
    }
}
