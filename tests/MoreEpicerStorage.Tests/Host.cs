// Plays the host for the tests: loads the mod once with its real Harmony patches, builds scenes
// from the stand-ins and drives frames. Each test leaves the game and unloads its scene.
using System;
using System.IO;
using HarmonyLib;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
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

    /// <summary>A loaded save with the game's managers, a player and a camera at the origin looking along z.</summary>
    protected void Game(string folder = null)
    {
        var managers = new GameObject("Managers");
        Loader = managers.AddComponent<LoadManager>();
        Loader.LoadedGameFolderPath = folder ?? Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Loader.IsGameLoaded = true;
        managers.AddComponent<SaveManager>();
        managers.AddComponent<ServerManager>();
        managers.AddComponent<InteractionManager>().Interaction_SearchMask = new LayerMask { value = 1 << 6 };
        managers.AddComponent<StorageMenu>();
        managers.AddComponent<SleepController>();
        new GameObject("Player").AddComponent<PlayerInventory>();
        var eyes = new GameObject("PlayerCamera");
        eyes.transform.position = new Vector3(0f, 1f, 0f);
        eyes.AddComponent<PlayerCamera>().Camera = eyes.AddComponent<Camera>();
    }

    protected static Registry Items(params ItemDefinition[] items)
    {
        var registry = new GameObject("Registry").AddComponent<Registry>();
        foreach (var item in items) registry.AddToRegistry(item);
        return registry;
    }

    protected static IntegerItemDefinition Gun(string id, ItemDefinition magazine)
    {
        var weapon = new GameObject(id + "_Equippable").AddComponent<Equippable_RangedWeapon>();
        weapon.Magazine = magazine;
        return new IntegerItemDefinition { ID = id, StackLimit = 1, Equippable = weapon };
    }

    protected static StorageEntity Storage(string name, int slots)
    {
        var storage = new GameObject(name).AddComponent<StorageEntity>();
        storage.SlotCount = slots;
        storage.ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        for (var index = 0; index < slots; index++) storage.ItemSlots.Add(new ItemSlot());
        return storage;
    }

    /// <summary>The world storage the compartments are cloned from.</summary>
    protected static WorldStorageEntity Template(string name = "StorageCloset")
    {
        var closet = new GameObject(name);
        closet.transform.position = new Vector3(20f, 0f, 0f);
        closet.AddComponent<NetworkObject>();
        var storage = closet.AddComponent<WorldStorageEntity>();
        storage.SetGUID(new Il2CppSystem.Guid(Guid.NewGuid().ToString()));
        closet.AddComponent<BoxCollider>();
        closet.AddComponent<StorageEntityInteractable>().gameObject.layer = 6;
        return storage;
    }

    /// <summary>A piece of furniture standing at (x, 0, z) with one box for its renderer and collider.</summary>
    protected static GameObject Furniture(string name, Vector3 center, Vector3 size, Transform parent = null)
    {
        var furniture = new GameObject(name);
        if (parent != null) furniture.transform.SetParent(parent, false);
        furniture.transform.position = new Vector3(center.x, 0f, center.z);
        furniture.AddComponent<Renderer>().bounds = new Bounds(center, size);
        var collider = furniture.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, center.y, 0f);
        collider.size = size;
        return furniture;
    }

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
