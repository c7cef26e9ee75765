// Stand-in for the host's scene loading, which can't be had here: the game's managers, a player
// with a camera at (0, 1, 0) looking along z, the item registry, a gun, storages, a world storage
// and furniture, as a loaded save would hold them. Used by the start example and the tests.
using System;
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
using UnityEngine;

namespace StandIn
{
    public static class SaveScene
    {
        /// <summary>The managers of a save that has finished loading from the given folder.</summary>
        public static LoadManager Load(string folder)
        {
            var managers = new GameObject("Managers");
            var loader = managers.AddComponent<LoadManager>();
            loader.LoadedGameFolderPath = folder;
            managers.AddComponent<SaveManager>();
            managers.AddComponent<ServerManager>();
            managers.AddComponent<InteractionManager>().Interaction_SearchMask = new LayerMask { value = 1 << 6 };
            managers.AddComponent<StorageMenu>();
            managers.AddComponent<SleepController>();
            new GameObject("Player").AddComponent<PlayerInventory>();
            var eyes = new GameObject("PlayerCamera");
            eyes.transform.position = new Vector3(0f, 1f, 0f);
            eyes.AddComponent<PlayerCamera>().Camera = eyes.AddComponent<Camera>();
            loader.IsGameLoaded = true;
            return loader;
        }

        /// <summary>The item registry, with the items it is given.</summary>
        public static Registry Items(params ItemDefinition[] items)
        {
            var registry = new GameObject("Registry").AddComponent<Registry>();
            foreach (var item in items) registry.AddToRegistry(item);
            return registry;
        }

        /// <summary>A pistol item whose equippable is a ranged weapon loaded with the given magazine.</summary>
        public static IntegerItemDefinition Gun(string id, ItemDefinition magazine)
        {
            var weapon = new GameObject(id + "_Equippable").AddComponent<Equippable_RangedWeapon>();
            weapon.Magazine = magazine;
            return new IntegerItemDefinition { ID = id, StackLimit = 1, Equippable = weapon };
        }

        /// <summary>A storage with the slot count its saved prefab has.</summary>
        public static StorageEntity Storage(string name, int slots)
        {
            var storage = new GameObject(name).AddComponent<StorageEntity>();
            storage.SlotCount = slots;
            storage.ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            for (var index = 0; index < slots; index++) storage.ItemSlots.Add(new ItemSlot());
            return storage;
        }

        /// <summary>A networked world storage with its own prompt, away from the furniture.</summary>
        public static WorldStorageEntity WorldStorage()
        {
            var closet = new GameObject("StorageCloset");
            closet.transform.position = new Vector3(20f, 0f, 0f);
            closet.AddComponent<NetworkObject>();
            var storage = closet.AddComponent<WorldStorageEntity>();
            storage.SetGUID(new Il2CppSystem.Guid(Guid.NewGuid().ToString()));
            closet.AddComponent<BoxCollider>();
            closet.AddComponent<StorageEntityInteractable>().gameObject.layer = 6;
            return storage;
        }

        /// <summary>A piece of furniture standing at (x, 0, z) with one box for its renderer and collider.</summary>
        public static GameObject Furniture(string name, Vector3 center, Vector3 size, Transform parent = null)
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
    }
}
