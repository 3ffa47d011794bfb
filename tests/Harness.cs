/*
 * Shared by the tests that play through the plug-in: the example's world with the plug-in loaded behind
 * its build check, the console captured (the stand-in game prints its dialogs and tips there, BepInEx its
 * log), and the plug-in unloaded afterwards. Harmony patches and the game's statics are global, so tests
 * run one at a time.
 */
using System;
using System.IO;
using SorterReverser.Example;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SorterReverser.Tests;

public abstract class GameTest : IDisposable {
    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new StringWriter();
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

    public void Dispose() {
        World.Dispose();
        Console.SetOut(console);
    }
}
