// Plays the host for the tests: loads the mod once with its real Harmony patches, builds scenes
// from the stand-ins and drives frames. Each test leaves the game and unloads its scene.
using System;
using System.IO;
using HarmonyLib;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Storage;
using MelonLoader.Utils;
using MoreEpicerStorage;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoreEpicerStorage.Tests;

public abstract class HostTest : IDisposable
{
    protected static readonly StringWriter Log = new();
    protected static readonly MoreEpicerStorageMod Mod;
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "MoreEpicerStorageTests-" + Guid.NewGuid().ToString("N"));
    protected LoadManager Loader;
    protected static readonly Vector3 FridgeAt = new(0f, 0.9f, 3f), FridgeSize = new(0.8f, 1.8f, 0.7f);

    static HostTest()
    {
        Console.SetOut(Log);
        MelonEnvironment.UserDataDirectory = Path.Combine(Root, "UserData");
        Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
        File.WriteAllLines(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"),
            ["[MoreEpicerStorage]", "StackLimitOverrides = \"t3_set=7; broken, t3_floor=0\""]);
        Mod = new MoreEpicerStorageMod { HarmonyInstance = new Harmony("MoreEpicerStorage.Tests") };
        Mod.OnInitializeMelon();
    }

    protected static void Run(float seconds)
    {
        for (var time = 0f; time < seconds - 0.001f; time += 0.1f) GameLoop.Frame(Mod, 0.1f);
    }

    /// <summary>The mod finds the loader within 0.5 s and runs its first pass 2 s later.</summary>
    protected static void FirstPass() => Run(2.7f);
    protected static void SecondPass() => Run(10f);

    protected string SaveFolder => Loader.LoadedGameFolderPath;
    protected string CompartmentFile => Path.Combine(SaveFolder, "MoreEpicerStorage.json");

    protected void Game(string folder = null)
        => Loader = SaveScene.Load(folder ?? Path.Combine(Root, Guid.NewGuid().ToString("N")));

    protected static WorldStorageEntity CompartmentIn(GameObject furniture)
        => furniture.GetComponentInChildren<WorldStorageEntity>(true);

    protected static int Count(string text)
    {
        var log = Log.ToString();
        var count = 0;
        for (var index = log.IndexOf(text, StringComparison.Ordinal); index >= 0; index = log.IndexOf(text, index + 1, StringComparison.Ordinal)) count++;
        return count;
    }

    /// <summary>Leaves the save, as the host does when the player quits to the menu, and unloads the scene.</summary>
    protected void Leave()
    {
        if (Loader != null) Loader.IsGameLoaded = false;
        Run(0.1f);
        GameLoop.UnloadScene();
        Loader = null;
    }

    public void Dispose() => Leave();
}
