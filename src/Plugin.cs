/*
 * Installs Harmony hooks into the game's sorter window, logic frame, factory edits, planet leaving
 * and saving, but only after the game's managed assembly hashes to a pinned SHA-256 value; any
 * setup failure unpatches everything. Plugin's static hook methods forward to one shared
 * ReversalController, which holds at most one pending Request: a button click opens a confirmation
 * dialog, confirming starts a ten-second deadline, and each logic frame retries the commit until
 * the sorter is ready. Entity removals, upgrades, additions, sorter removal, window switching,
 * planet leaving and settings changes mark the request invalid, so LateUpdate or Tick then cancels
 * it. A CommitGate shared with the save hook lets a save be skipped whenever the gate refuses it.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using SorterReverser.Core;
using SorterReverser.Game;
using SorterReverser.UI;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;

namespace SorterReverser {
  /// <summary>
  /// BepInProcess limits loading to that one executable.
  /// </summary>
  [BepInPlugin(Guid, "SorterReverser", Version), BepInProcess("DSPGAME.exe")]
  public sealed class Plugin : BaseUnityPlugin {
    public const string Guid = "com.seldevia.sorterreverser", Version = "1.0.0";
    /// <summary>
    /// Appears only in log messages; nothing compares it against the running game.
    /// </summary>
    internal const int VerifiedGameBuild = 29642;
    /// <summary>
    /// Compared with the lowercase hex digest computed in Awake; any mismatch leaves the mod loaded
    /// but without hooks.
    /// </summary>
    internal const string VerifiedAssemblySha256 = "4b7be590d837495f24e1fb15cc4be5363ba9d23bd2b2b396187cf42a47b2c099";
    /// <summary>
    /// controller is static because every Harmony hook method is static; while it is null each
    /// hook's null-conditional call does nothing.
    /// </summary>
    Harmony harmony; static ReversalController controller;
    internal ReversalSettings Settings { get; private set; }
    internal static bool LiveHooksInstalled => controller != null;
    internal static bool WaitingForCargo => controller?.WaitingForCargo == true;
    internal static bool HasPendingReversal => controller?.HasPending == true;
    /// <summary>
    /// Settings are bound before the hash check, so the config entry exists even when hooks are
    /// never installed.
    /// </summary>
    void Awake() {
      try {
        var settings = new ReversalSettings(Config);
        Settings = settings;
        var assembly = GameAssemblyPath();
        if (assembly == null) { Logger.LogWarning("SorterReverser could not locate Assembly-CSharp.dll; hooks were not installed."); return; }

        // These using declarations keep the file open until the try block ends, after all patches
        // are applied.
        using var sha = SHA256.Create();
        using var file = System.IO.File.OpenRead(assembly);
        // BitConverter.ToString yields dash-separated uppercase pairs, so dashes are removed and
        // case lowered to match the pinned constant's format.
        var actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        if (actual != VerifiedAssemblySha256) {
          Logger.LogWarning("Unverified game assembly (" + actual + ") at " + assembly + "; SorterReverser did not install hooks.");
          return;
        }
        InstallHooks(settings);
      } catch (Exception exc) { Logger.LogError(exc); Stop(); }
    }
    /// <summary>
    /// Runs only behind the build check: Awake calls it once the game assembly matched the pinned
    /// hash, and a host that brings its own game assembly calls it after Awake refused that assembly.
    /// </summary>
    internal void InstallHooks(ReversalSettings settings) {
        // The controller exists only once the hash matched, and it must exist before any patch can
        // fire.
        harmony = new Harmony(Guid);
        controller = new ReversalController(settings, Logger);
        // true makes the hook a postfix at Priority.Last; the default is a prefix at
        // Priority.First.
        Patch(typeof(UIInserterWindow), "_OnUpdate", nameof(WindowUpdate), true);
        Patch(typeof(UIInserterWindow), "_OnClose", nameof(WindowClose));
        Patch(typeof(UIInserterWindow), "_OnDestroy", nameof(WindowClose));
        // Patching the setter as a prefix lets WindowSwitch see the new id in __0 before the
        // window changes.
        Patch(typeof(UIInserterWindow), "set_inserterId", nameof(WindowSwitch), false, typeof(int));
        Patch(typeof(GameLogic), "LogicFrame", nameof(Tick), true);
        Patch(typeof(PlanetFactory), "RemoveEntityWithComponents", nameof(EntityChanged), false, typeof(int), typeof(bool));
        Patch(typeof(PlanetFactory), "UpgradeEntityWithComponents", nameof(EntityChanged), false, typeof(int), typeof(ItemProto));
        Patch(typeof(PlanetFactory), "AddEntityData", nameof(EntityAdded), true, typeof(EntityData));
        Patch(typeof(PlanetFactory), "Free", nameof(FactoryFreed));
        Patch(typeof(FactorySystem), "RemoveInserterComponent", nameof(SorterRemoved), false, typeof(int));
        Patch(typeof(GameData), "LeavePlanet", nameof(LeavePlanet));
        // Prefix first and finalizer last, so EndSave runs even when the save throws or another
        // prefix skips it.
        harmony.Patch(AccessTools.DeclaredMethod(typeof(GameSave), "SaveCurrentGame", new[] { typeof(string) }),
          prefix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Plugin), nameof(BeginSave))) { priority = Priority.First },
          finalizer: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Plugin), nameof(EndSave))) { priority = Priority.Last });
        Logger.LogInfo("SorterReverser hooks installed for build " + VerifiedGameBuild + "; local single-player edits only.");
    }
    /// <summary>
    /// On any exception it logs and returns null, which makes Awake skip hook installation.
    /// </summary>
    static string GameAssemblyPath() {
      try { return AssemblyPaths.Choose(typeof(PlanetFactory).Assembly.Location, Paths.ManagedPath); }
      catch (Exception exc) { UnityEngine.Debug.LogWarning("SorterReverser could not resolve the managed folder: " + exc.Message); return null; }
    }
    /// <summary>
    /// Throws MissingMethodException when either the target or the hook is absent, so Awake's catch
    /// calls Stop and removes any patches already applied.
    /// </summary>
    void Patch(Type type, string method, string hook, bool after = false, params Type[] args) {
      var original = AccessTools.DeclaredMethod(type, method, args) ?? throw new MissingMethodException(type.FullName, method);
      var patch = new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Plugin), hook) ?? throw new MissingMethodException(nameof(Plugin), hook)) { priority = after ? Priority.Last : Priority.First };
      if (after) harmony.Patch(original, postfix: patch); else harmony.Patch(original, prefix: patch);
    }
    /// <summary>
    /// Runs every frame to cancel requests that expired, were dismissed or became invalid.
    /// </summary>
    void LateUpdate() => Guard(() => controller?.LateUpdate());
    void OnDestroy() => Stop();
    /// <summary>
    /// controller is cleared before Dispose so hooks firing during teardown see null; the finally
    /// block unpatches even if Dispose throws.
    /// </summary>
    void Stop() { var live = controller; controller = null; try { live?.Dispose(); } finally { harmony?.UnpatchSelf(); harmony = null; } }
    /// <summary>
    /// Exceptions are logged, never rethrown into the game's own method.
    /// </summary>
    static void Guard(Action action) { try { action(); } catch (Exception exc) { UnityEngine.Debug.LogException(exc); } }
    static void WindowUpdate(UIInserterWindow __instance) => Guard(() => controller?.Refresh(__instance));
    static void WindowClose(UIInserterWindow __instance) => Guard(() => controller?.Close(__instance));
    /// <summary>
    /// Not wrapped in Guard because Switched only compares ids and sets a flag.
    /// </summary>
    static void WindowSwitch(UIInserterWindow __instance, int __0) => controller?.Switched(__instance, __0);
    /// <summary>
    /// __runOriginal is false when another prefix skipped LogicFrame, and then no commit is
    /// attempted; the local copy keeps Stop from nulling controller between the check and the call.
    /// </summary>
    static void Tick(GameLogic __instance, bool __runOriginal) { var live = controller; if (__runOriginal && live?.HasPending == true) Guard(() => live.Tick(__instance)); }
    /// <summary>
    /// __state carries the gate to EndSave; when the gate refuses, __state is cleared so EndSave is
    /// not called, and returning false with __result false skips the original save.
    /// </summary>
    static bool BeginSave(ref bool __result, out CommitGate __state) {
      __state = controller?.EditGate;
      if (__state == null || __state.BeginSave(GameMain.data)) return true;
      __state = null; __result = false; return false;
    }
    static void EndSave(CommitGate __state) => __state?.EndSave();
    static void EntityChanged(PlanetFactory __instance, int __0) => controller?.Invalidate(__instance, __0);
    static void EntityAdded(PlanetFactory __instance, int __result) => controller?.Invalidate(__instance, __result);
    /// <summary>
    /// Entity 0 is the wildcard Invalidate accepts for the whole factory.
    /// </summary>
    static void FactoryFreed(PlanetFactory __instance) => controller?.Invalidate(__instance, 0);
    static void SorterRemoved(FactorySystem __instance, int __0) => controller?.InvalidateSorter(__instance, __0);
    static void LeavePlanet(GameData __instance) => controller?.InvalidateWorld(__instance);
  }

  sealed class ReversalController : IDisposable {
    const string NebulaId = "dsp.nebula-multiplayer", NebulaApiId = "dsp.nebula-multiplayer-api";
    /// <summary>
    /// Every field is fixed at creation except Invalid, which hooks may set from other threads and
    /// is therefore volatile, and Confirmed, Deadline and Dialog, which only the main thread
    /// changes.
    /// </summary>
    sealed class Request {
      internal readonly int Serial; internal readonly UIInserterWindow Window; internal readonly GameData World;
      internal readonly SorterSelection Selection; internal readonly int SettingsRevision; internal readonly bool Discard;
      internal volatile bool Invalid; internal bool Confirmed; internal long Deadline; internal UIMessageBox Dialog;
      internal Request(int serial, UIInserterWindow window, GameData world, SorterSelection selection, int revision, bool discard) =>
        (Serial, Window, World, Selection, SettingsRevision, Discard) = (serial, window, world, selection, revision, discard);
    }
    readonly ReversalSettings settings; readonly ManualLogSource log; readonly InserterPanel panel;
    /// <summary>
    /// Captured when Awake constructs the controller, which happens on Unity's main thread; UI and
    /// commit work is refused from any other thread.
    /// </summary>
    readonly int mainThread = Thread.CurrentThread.ManagedThreadId; readonly CommitGate edits = new CommitGate();
    Request pending; int nextSerial; bool disabled; PropertyInfo nebulaActive;
    internal CommitGate EditGate => edits;
    bool MainThread => Thread.CurrentThread.ManagedThreadId == mainThread;
    internal bool HasPending => pending != null;
    internal bool WaitingForCargo => pending is { Confirmed: true };
    internal ReversalController(ReversalSettings settings, ManualLogSource log) { this.settings = settings; this.log = log; panel = new InserterPanel(OnClick); }
    /// <summary>
    /// Cancels the request shown in this window if it no longer validates, then hides the button
    /// outside a running game, otherwise shows it in waiting mode when this window's request is
    /// confirmed.
    /// </summary>
    internal void Refresh(UIInserterWindow window) {
      if (!MainThread) return;
      var current = pending; if (current != null && window == current.Window && !StillValid(current)) Cancel(current, "selection changed");
      if (disabled || DSPGame.IsMenuDemo || !GameMain.isRunning) { panel.Hide(window); return; }
      panel.Refresh(window, pending is { Confirmed: true } c && window == c.Window);
    }
    internal void Close(UIInserterWindow window) {
      if (!MainThread) return;
      var current = pending; if (current != null && window == current.Window) Cancel(current, "pane closed");
      panel.Hide(window);
    }
    internal void Switched(UIInserterWindow window, int next) {
      var current = pending;
      // Switching to the same sorter id leaves the request alone.
      if (current?.Window == window && current.Selection.InserterId != next) current.Invalid = true;
    }
    internal void Invalidate(PlanetFactory factory, int entity) {
      var current = Volatile.Read(ref pending);
      // The request dies when entity is 0 or belongs to the selection's set of entities.
      if (current != null && factory == current.Selection.Factory && (entity == 0 || current.Selection.Owns(entity))) current.Invalid = true;
    }
    internal void InvalidateSorter(FactorySystem factory, int component) {
      var current = Volatile.Read(ref pending);
      if (current != null && factory == current.Selection.System && current.Selection.InserterId == component) current.Invalid = true;
    }
    internal void InvalidateWorld(GameData world) {
      var current = Volatile.Read(ref pending);
      if (current != null && world == current.World) current.Invalid = true;
    }
    /// <summary>
    /// An unconfirmed request cancels silently; once confirmed, invalidity or the deadline is
    /// reported to the player.
    /// </summary>
    internal void LateUpdate() {
      var current = pending; if (current == null || !MainThread) return;
      if (!StillValid(current)) { Cancel(current, "selection or configuration changed", current.Confirmed); return; }
      // A dialog that left the message stack without calling back counts as dismissed.
      if (!current.Confirmed && (current.Dialog == null || UIMessageBox.messageStack?.Contains(current.Dialog) != true)) { Cancel(current, "dialog dismissed"); return; }
      if (current.Confirmed && Stopwatch.GetTimestamp() >= current.Deadline) Cancel(current, "deadline reached", notify: true);
    }
    internal void Tick(GameLogic logic) {
      // Only a confirmed request, on the main thread, for the game's current logic, is ever
      // committed.
      var r = pending; if (r is not { Confirmed: true } || !MainThread || GameMain.logic != logic) return;
      if (!StillValid(r)) { Cancel(r, "selection or configuration changed", notify: true); return; }
      if (Stopwatch.GetTimestamp() >= r.Deadline) { Cancel(r, "deadline reached", notify: true); return; }
      // A false CanCommit, for example while paused, just waits for a later frame without
      // cancelling.
      if (!CanCommit(r, logic)) return;
      var selection = r.Selection;
      if (!selection.IsCurrent()) { Cancel(r, "an original endpoint changed", notify: true); return; }
      var component = selection.System.inserterPool[selection.InserterId];
      // Without discard, a sorter that is not ready keeps waiting until the deadline; a refused
      // gate also waits.
      if ((!r.Discard && !LiveReversal.IsReady(component)) || !edits.BeginCommit()) return; GameData failedWorld = null;
      try {
        // The callback lets TryPrepare re-check CanCommit during preparation.
        if (!LiveReversal.TryPrepare(selection, r.Discard, () => CanCommit(r, logic), out var live, out var blocked) || live == null) { Cancel(r, blocked, notify: true); return; }
        var result = live.Commit();
        // A failed rollback disables the feature for the session, blocks the last-exit save,
        // pauses the game and passes the world to EndCommit.
        if (result.Status == CommitStatus.RollbackFailed) {
          disabled = true;
          failedWorld = r.World;
          GameSave.dontSaveToLastExit = true;
          GameMain.Pause();
          Finish(r, "ROLLBACK FAILED: " + result.Failure);
          panel.Hide(r.Window);
          InserterPanel.Toast("反转未能完全恢复。功能已停用，请勿覆盖当前存档。", "Reversal could not be fully restored. The feature is disabled; do not overwrite this save.");
          return;
        }
        if (result.Status != CommitStatus.Reversed) { Cancel(r, result.Status + ": " + result.Failure?.Message, notify: true); return; }
        Finish(r, "reversed; discarded=" + (r.Discard ? component.itemCount : 0) + " inc=" + (r.Discard ? component.itemInc : 0) + " " + "workers=" + logic.threadController.threadManager.enabledWorkerThreadCount);
        InserterPanel.Toast("方向已反转", "Direction reversed");
      } catch (Exception exc) { log.LogError(exc); Cancel(r, "preflight exception", notify: true); }
      finally { edits.EndCommit(failedWorld); }
    }
    /// <summary>
    /// Any click while a request is pending cancels it if confirmed and is otherwise ignored.
    /// </summary>
    void OnClick(UIInserterWindow w) {
      Request r;
      try {
        if (!MainThread || disabled) return;
        var current = pending;
        if (current != null) { if (current.Confirmed) Cancel(current, "player canceled", notify: true); return; }
        if (Multiplayer()) { InserterPanel.Toast("联机游戏不支持反转。", "Reversal is unavailable in multiplayer."); return; }
        if (w == null || !w.active) return;
        var factory = w.factory; if (factory == null) return;
        var world = GameMain.data; if (world == null || !IsLocal(factory, world)) return;
        if (w.factorySystem is not { } system || !Endpoint.Has(system.inserterPool, w.inserterId)) return;
        int sorter = system.inserterPool[w.inserterId].entityId;
        // The selection must also resolve to the same inserter id the window shows.
        if (!SorterSelection.TryRead(factory, sorter, ResolveModel, out var selection, out var rejected) || selection == null || selection.InserterId != w.inserterId) {
          log.LogWarning("Selection " + sorter + " refused: " + rejected);
          InserterPanel.Toast("未反转：原取放端未连接、已改变或不支持换向。", "Not reversed: an original endpoint is missing, changed, or unsupported.");
          return;
        }
        // Serials start at 1; the settings revision and discard flag are captured so a later
        // change fails StillValid.
        r = new Request(++nextSerial, w, world, selection, settings.Revision, settings.DiscardHeldCargoOnReverse);
        // Published with Volatile.Write because invalidation hooks read pending with
        // Volatile.Read.
        Volatile.Write(ref pending, r);
        var a = Describe(selection.Pick); var b = Describe(selection.Insert);
        // Both callbacks close over r, and Cancel and Confirm ignore any r that is no longer
        // pending, so a stale dialog cannot touch a newer request.
        r.Dialog = panel.ShowConfirmation(
          InserterPanel.T("当前：" + a + " → " + b + "\n反转后：" + b + " → " + a, "Current: " + a + " → " + b + "\nAfter reversal: " + b + " → " + a),
          r.Discard,
          () => Cancel(r, "dialog canceled"), () => Confirm(r));
      } catch (Exception exc) { log.LogWarning(exc); var current = pending; if (current != null) Cancel(current, "confirmation unavailable", notify: true); }
    }
    void Confirm(Request r) {
      if (!MainThread || pending != r || r.Confirmed) return;
      if (!StillValid(r) || !r.Selection.IsCurrent()) { Cancel(r, "confirmation expired", notify: true); return; }
      // Stopwatch.Frequency is ticks per second, so the deadline is ten seconds away; at
      // 10,000,000 ticks per second that is 100,000,000 ticks.
      r.Deadline = Stopwatch.GetTimestamp() + 10L * Stopwatch.Frequency; r.Confirmed = true;
      if (!r.Discard && !LiveReversal.IsReady(r.Selection.System.inserterPool[r.Selection.InserterId])) InserterPanel.Toast("等待当前搬运完成。可点击「取消反转」。", "Waiting for the current transfer. Select Cancel reversal to stop.");
    }
    /// <summary>
    /// Each check matches one way a request can go stale: disabled feature, hook flag, settings
    /// change, multiplayer, or a window no longer showing this sorter on the local factory.
    /// </summary>
    bool StillValid(Request r) => !disabled && !r.Invalid && r.SettingsRevision == settings.Revision && r.Discard == settings.DiscardHeldCargoOnReverse && !Multiplayer() && r.Window != null && r.Window.active && r.Window.factory == r.Selection.Factory && r.Window.inserterId == r.Selection.InserterId && IsLocal(r.Selection.Factory, r.World);
    static bool IsLocal(PlanetFactory f, GameData world) => GameMain.isRunning && !DSPGame.IsMenuDemo && GameMain.data == world && world.localLoadedPlanetFactory == f && f.gameData == world;
    /// <summary>
    /// frameCounter must equal gameTick and no thread may report a frame error, so commits happen
    /// only in a consistent, error-free frame before the deadline.
    /// </summary>
    bool CanCommit(Request r, GameLogic logic) => pending == r && MainThread && StillValid(r) && !GameMain.errored && !GameMain.isPaused && !GameMain.isFullscreenPaused && GameMain.logic == logic && logic.data == r.World
      && logic.threadController?.threadManager is { } m && m.frameErrorCountAllThreads == 0 && m.frameCounter == GameMain.gameTick && Stopwatch.GetTimestamp() < r.Deadline;
    /// <summary>
    /// Absent NebulaId means single-player; if it is present, a missing property, a non-bool value
    /// or any exception counts as multiplayer.
    /// </summary>
    bool Multiplayer() {
      var plugins = Chainloader.PluginInfos;
      if (!plugins.ContainsKey(NebulaId)) return false;
      try {
        if (nebulaActive == null && plugins.TryGetValue(NebulaApiId, out var api) && api.Instance != null)
          nebulaActive = api.Instance.GetType().GetProperty("IsMultiplayerActive", BindingFlags.Public | BindingFlags.Static);
        object value = nebulaActive?.GetValue(null); return value is not bool active || active;
      } catch { return true; }
    }
    static PrefabDesc ResolveModel(int id) => LDB.models.Select(id)?.prefabDesc;
    static string Describe(Endpoint e) {
      var item = LDB.items.Select(e.ProtoId)?.name ?? InserterPanel.T("设备", "Building");
      return InserterPanel.T($"{item}（#{e.Port.Entity}，槽 {e.Port.Slot}）", $"{item} (#{e.Port.Entity}, slot {e.Port.Slot})");
    }
    /// <summary>
    /// pending is cleared before logging, so a throwing log call cannot leave the request pending.
    /// </summary>
    void Finish(Request r, string result) {
      Volatile.Write(ref pending, null);
      log.LogInfo($"request={r.Serial} build={Plugin.VerifiedGameBuild} planet={r.Selection.Factory.planetId} sorter={r.Selection.EntityId} " +
        $"pick=[{r.Selection.Pick}] insert=[{r.Selection.Insert}] result={result}");
    }
    /// <summary>
    /// Stale requests are ignored; the toast is picked by comparing reason with the exact strings
    /// other methods pass.
    /// </summary>
    void Cancel(Request r, string reason, bool notify = false) {
      if (pending != r) return; Finish(r, reason); panel.CloseConfirmation();
      if (!notify) return;
      if (reason == "deadline reached") InserterPanel.Toast("未反转：等待超时。请检查供电或腾空原输出端后重试。", "Not reversed: timed out. Check power or free space at the original output, then retry.");
      else if (reason == "player canceled") InserterPanel.Toast("已取消反转", "Reversal canceled");
      else InserterPanel.Toast("未反转：分拣器或连接状态已变。请重新打开分拣器面板再试。", "Not reversed: the sorter or its connection was no longer valid. Reopen the sorter panel and try again.");
    }
    /// <summary>
    /// Setting disabled makes StillValid fail for anything still holding a Request.
    /// </summary>
    public void Dispose() { disabled = true; Volatile.Write(ref pending, null); panel.Dispose(); }
  }

  /// <summary>
  /// Wraps the single config entry and counts its changes.
  /// </summary>
  sealed class ReversalSettings {
    internal const string Section = "General", DiscardKey = "DiscardHeldCargoOnReverse";
    readonly BepInEx.Configuration.ConfigEntry<bool> discardHeldCargo; int revision;
    internal ReversalSettings(BepInEx.Configuration.ConfigFile config) {
      discardHeldCargo = config.Bind(Section, DiscardKey, false, "开启后，确认反转时会直接丢弃这台分拣器手里的货物及其增产点数，保留筛选条件。反转失败不会丢货。 / When enabled, a confirmed reversal immediately discards the selected sorter's held items and their proliferation points, but keeps its filter. A failed reversal keeps the cargo.");
      // Every change bumps the revision, so even flipping a value and back invalidates requests
      // made before.
      discardHeldCargo.SettingChanged += (_, _) => Interlocked.Increment(ref revision);
    }
    internal bool DiscardHeldCargoOnReverse => discardHeldCargo.Value;
    internal int Revision => Volatile.Read(ref revision);
  }
}
