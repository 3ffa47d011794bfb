/*
 * Plays each job of the plug-in through the example world. This covers loading behind the build
 * check, installing and removing the hooks, and placing the Flip button. It also covers the
 * confirmation dialog and its refusals, reversing idle and busy sorters, and canceling on changes
 * or a timeout. Finally it covers rolling back failed commits and refusing saves during a commit
 * or after a failed rollback. Tests drive the UI through GameTest helpers, reach the pending
 * request by reflection, and patch game methods to inject failures.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SorterReverser.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SorterReverser.Tests;

/// <summary>Each job of the plug-in, played through its start as the example plays it.</summary>
public class JobTests : GameTest {
    /// <summary>
    /// The tip expected after a commit is rolled back.
    /// </summary>
    const string NoLongerValid = "[tip] Not reversed: the sorter or its connection was no longer valid.";
    /// <summary>
    /// Counts AlterModel calls made through the patch hook. It is static because the hooks are
    /// static methods, so the test resets it before patching.
    /// </summary>
    static int alterCalls;

    /// <summary>
    /// A reversed sorter picks from the entity it used to insert into.
    /// </summary>
    bool Reversed(Sorter s) => Component(s).pickTarget == s.Insert;

    void Confirm() => UIMessageBox.messageStack[^1].OnButton2Click();

    /// <summary>Moves the pending request's ten-second deadline to now.</summary>
    static void ExpireDeadline() {
        // Reads the plug-in's static controller, then its pending request, and sets that request's
        // Deadline to the current Stopwatch timestamp, so the next logic frame finds it expired. A
        // request must be pending, or GetType on the null field throws.
        object controller = typeof(Plugin).GetField("controller", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        object pending = controller.GetType().GetField("pending", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
        pending.GetType().GetField("Deadline", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(pending, Stopwatch.GetTimestamp());
    }

    [Fact]
    public void LoadBindsTheSettingAndRefusesTheStandInAssembly() {
        World.PluginHost = new GameObject("BepInEx_Manager");
        World.Plugin = World.PluginHost.AddComponent<Plugin>();
        Assert.Contains("Unverified game assembly", Output);
        Assert.False(Plugin.LiveHooksInstalled);
        Assert.False(World.Plugin.Settings.DiscardHeldCargoOnReverse);
        Discard.Value = true;
        Assert.True(World.Plugin.Settings.DiscardHeldCargoOnReverse);
        World.Frame();
        Assert.Null(World.FlipButton);
    }

    [Fact]
    public void HooksPatchAllTwelveTargetsUntilUnload() {
        World.Load();
        Assert.Contains("hooks installed", Output);
        // Exactly twelve methods carry patches owned by Plugin.Guid. Disposing the world removes
        // every one and the button, and a later frame does not bring the button back.
        Assert.Equal(12, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
        World.Frame();
        Assert.NotNull(World.FlipButton);
        World.Dispose();
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        Assert.Null(World.FlipButton);
        World.Frame();
        Assert.Null(World.FlipButton);
    }

    [Fact]
    public void FlipButtonFollowsTheTitleAndTheWindow() {
        World.Load();
        UIInserterWindow window = World.Window;
        World.Frame();
        // The labelled button is 54 wide and starts 16 units in, plus the title's preferred width,
        // plus a gap of 10.
        var root = (RectTransform)World.FlipButton.transform;
        Assert.Equal("Flip", ButtonLabel);
        Assert.Equal(54f, root.sizeDelta.x);
        Assert.Equal(16f + window.titleText.preferredWidth + 10f, root.anchoredPosition.x, 3);

        window._OnClose();
        Assert.Null(World.FlipButton);
        // The longer title makes the button icon-only at 26 wide, which the log reports.
        window.titleText.text = "Sorter Mk.I with a longer name";
        window._OnOpen();
        World.Frame();
        Assert.Equal(26f, ((RectTransform)World.FlipButton.transform).sizeDelta.x);
        Assert.False(World.FlipButton.transform.Find("Label").gameObject.activeInHierarchy);
        Assert.Contains("(icon only for a long title)", Output);
        window._OnClose();
        // With LDB.signals cleared, the button keeps its Flip label even for the long title.
        LDB.signals = null;
        window._OnOpen();
        World.Frame();
        Assert.True(World.FlipButton.transform.Find("Label").gameObject.activeInHierarchy);
        Assert.Equal("Flip", ButtonLabel);

        window._OnClose();
        // In an 80-wide window the button is clamped to 80-46-26 = 8, and the log says so.
        window.windowTrans.sizeDelta = new Vector2(80f, 220f);
        window._OnOpen();
        World.Frame();
        Assert.Equal(80f - 46f - 26f, ((RectTransform)World.FlipButton.transform).anchoredPosition.x, 3);
        Assert.Contains("(clamped inside the panel)", Output);

        // The button is removed while the game is not running and while the menu demo runs; each
        // flag is restored before the next step.
        GameMain.isRunning = false;
        World.Frame();
        Assert.Null(World.FlipButton);
        GameMain.isRunning = true;
        DSPGame.IsMenuDemo = true;
        World.Frame();
        Assert.Null(World.FlipButton);
        DSPGame.IsMenuDemo = false;

        // After a second window for the belt sorter opens and updates, the button is found by name
        // under that window instead of through World.FlipButton.
        UIInserterWindow other = World.OpenWindow(World.Belt);
        World.Frame();
        other._OnUpdate();
        Assert.Null(World.FlipButton);
        Assert.NotNull(other.windowTrans.Find("SorterReverser Reverse Button"));
    }

    /// <summary>
    /// A fake of the multiplayer API plug-in under its GUID; its static flag decides whether the
    /// click below is refused.
    /// </summary>
    [BepInPlugin("dsp.nebula-multiplayer-api", "Multiplayer API", "1.0.0")]
    class MultiplayerApi : BaseUnityPlugin {
        internal static bool active;
        public static bool IsMultiplayerActive => active;
    }

    [Fact]
    public void ClickAsksToReverseOnlyWhatCanBeReversed() {
        World.Load();
        // The dialog names both routes and says the sorter waits for the current transfer; its
        // first button cancels. With discard on, the text mentions held items and their
        // proliferation points instead.
        Click(World.Main);
        Assert.Contains("Current: Storage box (#1, slot 3) → Storage box (#2, slot 9)\n" +
            "After reversal: Storage box (#2, slot 9) → Storage box (#1, slot 3)\n\nThe sorter waits for the current transfer", Output);
        UIMessageBox.messageStack[^1].OnButton1Click();
        Discard.Value = true;
        World.FlipButton.onClick.Invoke();
        Assert.Contains("held items and their proliferation points", Output);
        UIMessageBox.messageStack[^1].OnButton1Click();

        Click(World.Refused);
        Assert.Contains("[tip] Not reversed: an original endpoint is missing, changed, or unsupported.", Output);
        Assert.Empty(UIMessageBox.messageStack);
        // Pick*16+3 is slot 3 of the box the sorter picks from, its back-link. Clearing it makes
        // planning fail with PickBacklink, and no dialog opens.
        Factory.entityConnPool[World.Main.Pick * 16 + 3] = 0;
        Click(World.Main);
        Assert.Contains("Selection " + World.Main.Entity + " refused: connection table: PickBacklink", Output);
        Assert.Empty(UIMessageBox.messageStack);

        // With both multiplayer entries registered and the API reporting active, the click only
        // shows a tip. Once the API is inactive, the same button opens one dialog.
        Chainloader.PluginInfos["dsp.nebula-multiplayer"] = new PluginInfo();
        Chainloader.PluginInfos["dsp.nebula-multiplayer-api"] = new PluginInfo { Instance = new GameObject("Nebula").AddComponent<MultiplayerApi>() };
        MultiplayerApi.active = true;
        Click(World.Belt);
        Assert.Contains("[tip] Reversal is unavailable in multiplayer.", Output);
        Assert.Empty(UIMessageBox.messageStack);
        MultiplayerApi.active = false;
        World.FlipButton.onClick.Invoke();
        Assert.Single(UIMessageBox.messageStack);
    }

    [Fact]
    public void IdleBeltAndGeneratorSortersAreReversed() {
        World.Load();
        // A pick offset of 1 ends up as the insert offset, and the pick offset becomes 0. The new
        // pick target is typed as an assembler recipe with id 1.
        Component(World.Belt).pickOffset = 1;
        Flip(World.Belt);
        InserterComponent belt = Component(World.Belt);
        Assert.True(Reversed(World.Belt));
        Assert.Equal((0, 1, false), (belt.pickOffset, belt.insertOffset, belt.careNeeds));
        Assert.Equal((uint)EFactoryIOTargetType.AssemblerRecipe | 1, belt.pickTargetTypedId);
        Assert.Equal((1, 0), (Factory.factorySystem.inserterPosePool[World.Belt.Inserter].t1, Factory.factorySystem.inserterPosePool[World.Belt.Inserter].t2));
        Assert.Contains("sorter=" + World.Belt.Entity + " pick=[", Output);

        Flip(World.Generators);
        InserterComponent generators = Component(World.Generators);
        Assert.True(Reversed(World.Generators));
        // For generators, the pick offset becomes the pick entity's power generator id.
        Assert.Equal(Factory.entityPool[World.Generators.Pick].powerGenId, (int)generators.pickOffset);
        // Split counts occurrences: each of the two flips logged one reversed result with nothing
        // discarded and one tip.
        Assert.Equal(2, Output.Split("result=reversed; discarded=0 inc=0").Length - 1);
        Assert.Equal(2, Output.Split("[tip] Direction reversed").Length - 1);
    }

    [Fact]
    public void BusySorterWaitsUntilIdle() {
        World.Load();
        // After one frame the busy sorter is waiting: the tip is shown, the button reads Cancel
        // with a tinted icon, and nothing is reversed yet.
        Flip(World.Busy, frames: 1);
        Assert.Contains("[tip] Waiting for the current transfer.", Output);
        Assert.Equal("Cancel", ButtonLabel);
        Assert.Equal(new Color(1f, 0.85f, 0.42f, 1f), World.FlipButton.transform.Find("Icon").GetComponent<Image>().color);
        Assert.False(Reversed(World.Busy));
        // Emptying the cargo and setting the picking stage at time 0 reaches the safe point. The
        // next logic frame reverses the sorter, and the label returns to Flip.
        ref InserterComponent busy = ref Component(World.Busy);
        (busy.itemId, busy.itemCount, busy.itemInc, busy.stage, busy.time) = (0, 0, 0, EInserterStage.Picking, 0);
        World.LogicFrame();
        Assert.True(Reversed(World.Busy));
        Assert.Equal("Flip", ButtonLabel);
    }

    [Fact]
    public void BusySorterTimesOutOrIsCanceled() {
        World.Load();
        Flip(World.Busy, frames: 1);
        // The expired deadline makes the next logic frame drop the request with a timeout tip.
        ExpireDeadline();
        World.LogicFrame();
        Assert.Contains("[tip] Not reversed: timed out.", Output);
        Assert.False(Plugin.HasPendingReversal);

        Flip(World.Busy, frames: 1);
        // While a request waits, the button acts as Cancel, so clicking it drops the request
        // without reversing.
        World.FlipButton.onClick.Invoke();
        Assert.Contains("[tip] Reversal canceled", Output);
        Assert.False(Plugin.HasPendingReversal);
        Assert.False(Reversed(World.Busy));
    }

    [Fact]
    public void DiscardReversesABusySorterAtOnceAndSettingChangesCancel() {
        World.Load();
        // With discard on, a busy sorter is reversed at once. Its cargo is cleared, the log
        // reports discarded=2 inc=4, and its filter reads 1101.
        Discard.Value = true;
        Flip(World.Busy, frames: 1);
        InserterComponent busy = Component(World.Busy);
        Assert.True(Reversed(World.Busy));
        Assert.Equal((0, 0, 0, 1101), (busy.itemId, busy.itemCount, busy.itemInc, busy.filter));
        Assert.Contains("result=reversed; discarded=2 inc=4", Output);

        Click(World.Main);
        Confirm();
        // Changing the setting while Main's request is pending cancels it on the next frame as a
        // selection change. The following logic frame does not reverse the sorter.
        Discard.Value = false;
        World.Frame();
        Assert.False(Plugin.HasPendingReversal);
        Assert.Contains("result=selection changed", Output);
        World.LogicFrame();
        Assert.False(Reversed(World.Main));
    }

    [Theory]
    [InlineData("dialog canceled")]
    [InlineData("dialog dismissed")]
    [InlineData("removed")]
    [InlineData("upgraded")]
    [InlineData("added")]
    [InlineData("component removed")]
    [InlineData("switched")]
    [InlineData("left planet")]
    [InlineData("freed")]
    public void ChangesCancelTheRequest(string change) {
        // Each change after the click must cancel the request on the next logic frame. The two
        // dialog cases log their own name; all others log a selection or configuration change.
        World.Load();
        Sorter s = World.Main;
        Click(s);
        if (change == "dialog canceled") UIMessageBox.messageStack[^1].OnButton1Click();
        else if (change == "dialog dismissed") UIMessageBox.messageStack.Clear();
        else Confirm();
        switch (change) {
            case "removed": Factory.RemoveEntityWithComponents(s.Insert, false); break;
            case "upgraded": Factory.UpgradeEntityWithComponents(s.Pick, LDB.items.Select(World.StorageItem)); break;
            case "added":
                // Puts the pick's id on the recycle list and adds an entity with the pick's own
                // data.
                Factory.entityRecycle[Factory.entityRecycleCursor++] = s.Pick;
                Factory.AddEntityData(Factory.entityPool[s.Pick]);
                break;
            case "component removed": Factory.factorySystem.RemoveInserterComponent(s.Inserter); break;
            case "switched": World.Window.inserterId = World.Belt.Inserter; break;
            case "left planet": World.Data.LeavePlanet(); break;
            case "freed": Factory.Free(); break;
        }
        World.LogicFrame();
        Assert.False(Plugin.HasPendingReversal);
        string reason = change.StartsWith("dialog") ? change : "selection or configuration changed";
        Assert.Contains("result=" + reason, Output);
        // Free can leave the entity pool null, so the direction is checked only when the pool
        // remains.
        if (Factory.entityPool != null) Assert.False(Reversed(s));
    }

    [Fact]
    public void SameSorterIdAndPauseOnlyWait() {
        World.Load();
        Click(World.Main);
        Confirm();
        // Pointing the window at the same sorter is not a change, and a paused game only delays
        // the request. The first unpaused logic frame reverses the sorter.
        World.Window.inserterId = World.Main.Inserter;
        GameMain.isPaused = true;
        World.LogicFrame();
        Assert.True(Plugin.HasPendingReversal);
        GameMain.isPaused = false;
        World.LogicFrame();
        Assert.True(Reversed(World.Main));
    }

    static void FailFirstAlter() {
        // Throws only on the first call, so the commit fails while the rollback's later AlterModel
        // calls succeed.
        if (alterCalls++ == 0) throw new InvalidOperationException("render row busy");
    }

    /// <summary>
    /// Throws on every call, so the rollback cannot restore the render rows either.
    /// </summary>
    static void FailEveryAlter() => throw new InvalidOperationException("render rows lost");

    [Fact]
    public void FailureDuringCommitRollsEveryRecordBack() {
        World.Load();
        Records first = Read(World.Main);
        alterCalls = 0;
        Patch(typeof(GPUInstancingManager), nameof(GPUInstancingManager.AlterModel), nameof(FailFirstAlter));
        Flip(World.Main);
        Assert.Contains("result=RolledBack: render row busy", Output);
        Assert.Contains(NoLongerValid, Output);
        Records back = Read(World.Main);
        // Record equality compares arrays by reference, so Cells is compared separately by
        // content. Every other record must match its value from before the flip.
        Assert.Equal(first with { Cells = null }, back with { Cells = null });
        Assert.Equal(first.Cells, back.Cells);
    }

    [Fact]
    public void FailedRollbackDisablesTheFeatureAndRefusesSaves() {
        World.Load();
        Patch(typeof(GPUInstancingManager), nameof(GPUInstancingManager.AlterModel), nameof(FailEveryAlter));
        Flip(World.Main);
        Assert.Contains("result=ROLLBACK FAILED", Output);
        Assert.Contains("[tip] Reversal could not be fully restored.", Output);
        // A failed rollback pauses the game, blocks the exit save, removes the button and refuses
        // to save this world. A fresh GameData counts as a different world and saves again.
        Assert.True(GameMain.isPaused && GameSave.dontSaveToLastExit);
        Assert.Null(World.FlipButton);
        Assert.False(GameSave.SaveCurrentGame("refused"));
        Assert.DoesNotContain("[game] saved refused", Output);
        GameMain.data = new GameData();
        Assert.True(GameSave.SaveCurrentGame("other world"));
    }

    static bool? savedDuringCommit;

    /// <summary>
    /// The ??= keeps the result of the first save attempted during a commit and ignores later
    /// calls.
    /// </summary>
    static void SaveDuringCommit() => savedDuringCommit ??= GameSave.SaveCurrentGame("during commit");

    static void FailSave() => throw new System.IO.IOException("disk full");

    [Fact]
    public void SaveDuringCommitIsSkippedAndEndSaveAlwaysRuns() {
        World.Load();
        savedDuringCommit = null;
        // As a postfix on AlterModel, the save runs mid-commit: it returns false and writes
        // nothing, while the flip still completes.
        Patch(typeof(GPUInstancingManager), nameof(GPUInstancingManager.AlterModel), nameof(SaveDuringCommit), prefix: false);
        Flip(World.Main);
        Assert.False(savedDuringCommit);
        Assert.DoesNotContain("[game] saved during commit", Output);
        Assert.True(Reversed(World.Main));

        // The prefix makes every save throw. A flip after that still reverses, so the save that
        // threw did not leave commits blocked.
        Patch(typeof(GameSave), nameof(GameSave.SaveCurrentGame), nameof(FailSave));
        Assert.Throws<System.IO.IOException>(() => GameSave.SaveCurrentGame("failing"));
        Flip(World.Belt);
        Assert.True(Reversed(World.Belt));
    }
}
