// Stand-in for the game's session state (plain, global namespace): GameMain, the loaded game's data, its
// logic frame and thread counters, saving, the menu-demo and locale flags, and the warning pool.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameMain {
    public static PlanetData localPlanet;
    public static GameData data;
    public static GameLogic logic;
    public static bool isRunning, errored, isPaused, isFullscreenPaused;
    public static long gameTick;
    public static void Pause() => isPaused = true;
}

public class GameData {
    public WarningSystem warningSystem;
    public PlanetFactory localLoadedPlanetFactory;

    /// <summary>The player leaves the local planet, whose factory is then no longer loaded here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeavePlanet() {
        localLoadedPlanetFactory = null;
        GameMain.localPlanet = null;
    }
}

public class LogicThreadManager {
    public int enabledWorkerThreadCount;
    public int frameErrorCountAllThreads;
    public long frameCounter;
}

public class LogicThreadController {
    public LogicThreadManager threadManager;
}

public class GameLogic {
    public GameData data;
    public LogicThreadController threadController;

    /// <summary>One simulation tick: the game tick and the thread manager's frame counter advance together.
    /// The factories' own simulation is the game's and is not rebuilt here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LogicFrame() {
        GameMain.gameTick++;
        threadController.threadManager.frameCounter++;
    }
}

public static class GameSave {
    public static bool dontSaveToLastExit;

    /// <summary>Writes the current game under saveName; the stand-in only reports it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SaveCurrentGame(string saveName) {
        Console.WriteLine("[game] saved " + saveName);
        return true;
    }
}

public static class DSPGame {
    public static bool IsMenuDemo;
}

public static class Localization {
    public static bool isZHCN;
}

public struct WarningData {
    public int id, objectId, astroId, factoryId;
    public Vector3 localPos;
}

public class WarningSystem {
    public WarningData[] warningPool;
}
