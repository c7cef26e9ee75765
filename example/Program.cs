// Start example: plays the host's part with the stand-ins in stubs/. It builds a small scene,
// loads the mod as the mod loader does, drives its frames, and prints what the mod did.
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Stations;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using MelonLoader.Utils;
using MoreEpicerStorage;
using StandIn;
using static StandIn.SaveScene;
using UnityEngine;
using Il2CppScheduleOne.NPCs;
using Object = UnityEngine.Object;

var gameFolder = Path.Combine(Path.GetTempPath(), "MoreEpicerStorageExample-" + Guid.NewGuid().ToString("N"));
// The user-data folder is set before the mod initializes, so the preferences file written below
// sits where the mod's preferences are read from.
MelonEnvironment.UserDataDirectory = Path.Combine(gameFolder, "UserData");
var saveFolder = Path.Combine(gameFolder, "Saves", "SaveGame_1");
Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
// The player's own setting for one item, as written in the loader's preferences file.
File.WriteAllLines(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"),
    ["[MoreEpicerStorage]", "StackLimitOverrides = \"ogkush=50\""]);

var cuke = new ItemDefinition { ID = "cuke", StackLimit = 10 };
var flashlight = new ItemDefinition { ID = "flashlight", StackLimit = 1 };
var magazine = new IntegerItemDefinition { ID = "m1911mag", StackLimit = 10 };
var pistol = Gun("m1911", magazine);
// The preferences give this product an override of 50, and StackLimitSettings.Resolve returns
// max(1, 50) = 50 for its ID in place of the limit the mod wants.
var product = new ProductDefinition { ID = "ogkush", StackLimit = 20 };
ItemDefinition[] items = [cuke, flashlight, pistol, magazine, product];
// Prints every definition's current StackLimit, so the lines before and after the passes show what
// changed.
void Limits(string when) => Console.WriteLine($"  stack limits {when}: " + string.Join(", ", items.Select(item => item.ID + "=" + item.StackLimit)));

// The Harmony instance is set by hand before OnInitializeMelon, as the loader would, so patching
// has an instance to use.
var mod = new MoreEpicerStorageMod { HarmonyInstance = new HarmonyLib.Harmony("MoreEpicerStorage") };
// Steps the host loop in frames of 0.1 s; because the time is summed in floats, Run(3f) gives
// about thirty frames rather than exactly thirty.
void Run(float seconds) { for (float time = 0f; time < seconds; time += 0.1f) GameLoop.Frame(mod, 0.1f); }

Console.WriteLine("== Loading the mod");
mod.OnInitializeMelon();
Limits("before");

Console.WriteLine("== Loading the save");
var scene = Scene.Build(items, saveFolder);
// A stored stack in the first slot shows that resizing keeps it: Resize only removes empty slots
// from the end.
scene.Shelf.ItemSlots[0].SetStoredItem(cuke.GetDefaultInstance(10), false);
// By StorageSlots.Enlarged the shelf's 10 becomes 30, the crate's 40 becomes min(80, 120) = 80,
// and the station's capacity of 10 becomes 30.
Console.WriteLine($"  slots before: shelf={scene.Shelf.ItemSlots.Count}, crate={scene.Crate.ItemSlots.Count}; station capacity {scene.Station.ItemCapacity}");
Run(3f);
Console.WriteLine("== After the first pass (2 s after the mod saw the game loaded)");
Limits("after");
Console.WriteLine($"  slots: shelf={scene.Shelf.ItemSlots.Count}, crate={scene.Crate.ItemSlots.Count}; station capacity {scene.Station.ItemCapacity}");
// This station did not exist in the first pass, so StationCaps has no original for its instance id
// yet and it keeps its own capacity until the next pass.
var laterStation = new GameObject("PackagingStation_2").AddComponent<Station>();
Console.WriteLine($"  a station spawned now has capacity {laterStation.ItemCapacity}");
Run(10f);
Console.WriteLine("== After the second pass (12 s)");
// The second pass sizes from the stored originals again, so the shelf stays at 30 instead of
// tripling 30 to 80, and the later station is raised from 10 to 30.
Console.WriteLine($"  slots: shelf={scene.Shelf.ItemSlots.Count}, crate={scene.Crate.ItemSlots.Count}; station capacities {scene.Station.ItemCapacity} and {laterStation.ItemCapacity} (spawned between passes)");
Limits("after the second pass");
Compartments();

Console.WriteLine("== Looking at the fridge and pressing interact");
GameLoop.Frame(mod, 0.1f);
Singleton<InteractionManager>.Instance.CheckInteraction();
var menu = Singleton<StorageMenu>.Instance;
Console.WriteLine($"  menu open: \"{menu.TitleLabel.text}\" with {menu.OpenedStorageEntity?.ItemSlots.Count} slots");
// SetStoredItem does not check limits here, so 25 cukes and 40 of the product go in as given and
// show up in what is saved.
menu.OpenedStorageEntity.ItemSlots[0].SetStoredItem(cuke.GetDefaultInstance(25), false);
menu.OpenedStorageEntity.ItemSlots[1].SetStoredItem(product.GetDefaultInstance(40), false);

Console.WriteLine("== Saving the game");
// The game's save writes one line for each world storage whose ShouldSave is true, into the loaded
// save folder; the mod's JSON file is read from that same folder.
Object.FindObjectOfType<SaveManager>().Save();
Console.WriteLine("  game's own save: " + string.Join(" | ", File.ReadAllLines(Path.Combine(saveFolder, "Storages.txt"))));
Console.WriteLine(File.ReadAllText(Path.Combine(saveFolder, "MoreEpicerStorage.json")));

Console.WriteLine("== Sleeping");
Inventory("officer before sleep", scene.Officer.Inventory.ItemSlots);
var sleep = Singleton<SleepController>.Instance;
// StartSleep only marks the sleep as running; EndSleep invokes OnSleepEnd, and frames run on both
// sides so the mod can act before and after.
sleep.StartSleep();
Run(1f);
sleep.EndSleep();
Run(1f);
Inventory("officer after sleep", scene.Officer.Inventory.ItemSlots);

Console.WriteLine("== Firing and reloading a stacked pistol");
var hotbar = Singleton<PlayerInventory>.Instance.hotbarSlots;
// Two pistols share one stack and one Value, set to 7 rounds; the weapon below is pointed at this
// stack, so Fire and Reload change its Value.
var guns = (IntegerItemInstance)pistol.GetDefaultInstance(2);
guns.SetValue(7);
hotbar[0].SetStoredItem(guns, false);
var weapon = (Equippable_RangedWeapon)pistol.Equippable;
weapon.itemInstance = guns;
Inventory("hotbar before", hotbar);
weapon.Fire();
Inventory("hotbar after firing", hotbar);
Console.WriteLine($"  the two pistols stack again: {hotbar[0].ItemInstance.CanStackWith(hotbar[1].ItemInstance)}");
weapon.Reload();
Inventory("hotbar after reloading", hotbar);

Console.WriteLine("== Leaving to the menu and loading the save again");
// Clearing IsGameLoaded and running frames lets the mod see the game left before every root object
// is destroyed and a new scene is built from the same save folder.
scene.Loader.IsGameLoaded = false;
Run(0.5f);
GameLoop.UnloadScene();
scene = Scene.Build(items, saveFolder);
// The new objects have new instance ids, and the originals in StorageSlots and StationCaps are
// keyed by instance id; ResetSession empties those maps for a new load.
Run(12.5f);
Console.WriteLine($"  slots: shelf={scene.Shelf.ItemSlots.Count}, crate={scene.Crate.ItemSlots.Count}; station capacity {scene.Station.ItemCapacity}");
Limits("after loading again");
Compartments();

Console.WriteLine("== Quitting");
// The mod's file is deleted first, so its existence after OnApplicationQuit shows whether quitting
// wrote it.
File.Delete(Path.Combine(saveFolder, "MoreEpicerStorage.json"));
mod.OnApplicationQuit();
Console.WriteLine("  compartments file written again on quit: " + File.Exists(Path.Combine(saveFolder, "MoreEpicerStorage.json")));
Directory.Delete(gameFolder, true);

// Lists only world storages named "MoreEpicerStorage", with their parent, size, rows, GUID and
// whether the game's own save includes them.
static void Compartments()
{
    foreach (var storage in Object.FindObjectsOfType<WorldStorageEntity>().Where(storage => storage.name == "MoreEpicerStorage"))
        Inventory($"compartment \"{storage.StorageEntityName}\" in {storage.transform.parent.name}, {storage.ItemSlots.Count} slots in {storage.DisplayRowCount} rows, GUID {storage.GUID}, saved by the game: {storage.ShouldSave()}",
            storage.ItemSlots);
}

// Empty slots are left out; an IntegerItemInstance also shows its Value, for example "m1911 x2
// (7)".
static void Inventory(string label, Il2CppSystem.Collections.Generic.List<ItemSlot> slots)
    => Console.WriteLine($"  {label}: [" + string.Join(", ", slots.Where(slot => slot.ItemInstance != null).Select(slot =>
        slot.ItemInstance.Definition.ID + " x" + slot.ItemInstance.Quantity
        + (slot.ItemInstance is IntegerItemInstance value ? " (" + value.Value + ")" : ""))) + "]");

// The scene a save loads into: managers, storages, furniture, a police officer and a station.
internal sealed class Scene
{
    public LoadManager Loader;
    public StorageEntity Shelf, Crate;
    public Station Station;
    public PoliceOfficer Officer;

    /// <summary>
    /// Called again for each load: it registers the items, sets up the loader for the save folder,
    /// then creates the storages, the furniture under one Kitchen parent, the officer with an
    /// inventory, and one station.
    /// </summary>
    public static Scene Build(ItemDefinition[] items, string saveFolder)
    {
        var scene = new Scene();
        Items(items);
        scene.Loader = Load(saveFolder);
        scene.Shelf = Storage("Shelf", 10);
        scene.Crate = Storage("Crate", 40);
        WorldStorage().StorageEntityName = "Closet";

        var kitchen = new GameObject("Kitchen").transform;
        Furniture("Fridge", new Vector3(0f, 0.9f, 2f), new Vector3(0.8f, 1.8f, 0.7f), kitchen);
        Furniture("Kitchen_Cabinet_01", new Vector3(2f, 0.45f, 2f), new Vector3(0.8f, 0.9f, 0.5f), kitchen);
        Furniture("Bedside_Drawer", new Vector3(-2f, 0.3f, 2f), new Vector3(0.5f, 0.5f, 0.4f), kitchen);

        var officer = new GameObject("Officer");
        officer.AddComponent<NPCInventory>();
        scene.Officer = officer.AddComponent<PoliceOfficer>();
        scene.Station = new GameObject("PackagingStation").AddComponent<Station>();
        return scene;
    }
}
