// One test for each job of the mod, run through its real patches and passes.
using System.IO;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Stations;
using Il2CppScheduleOne.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static StandIn.SaveScene;
using BaseItemInstance = Il2CppScheduleOne.Core.Items.Framework.BaseItemInstance;

namespace MoreEpicerStorage.Tests;

public class JobTests : HostTest
{
    /// <summary>
    /// After 1.9 seconds nothing has changed yet; 0.8 seconds later, at 2.7 in all, the first pass
    /// has tripled the shelf from 10 to 30 slots, tripled the item's stack limit and built a
    /// compartment into the fridge.
    /// </summary>
    [Fact]
    public void PassesRunAtTwoAndTwelveSecondsAndLeavingStartsAfresh()
    {
        var item = new ItemDefinition { ID = "t1_item", StackLimit = 10 };
        Game();
        Items(item);
        // The limit is put back to 10 after registering, so the first pass starts from a known 10
        // and the expected 30 is its triple.
        item.StackLimit = 10;
        WorldStorage();
        var fridge = Furniture("Fridge", FridgeAt, FridgeSize);
        var shelf = Storage("Shelf", 10);

        Run(1.9f);
        Assert.Equal(10, shelf.ItemSlots.Count);
        Assert.Null(CompartmentIn(fridge));
        Run(0.8f);
        Assert.Equal(30, shelf.ItemSlots.Count);
        Assert.Equal(30, item.StackLimit);
        Assert.NotNull(CompartmentIn(fridge));

        // Resetting the item to 10 and adding a new crate shows that the second pass only resizes
        // storage: the crate goes from 10 to 30 while the item keeps 10.
        item.StackLimit = 10;
        var crate = Storage("Crate", 10);
        SecondPass();
        Assert.Equal(30, crate.ItemSlots.Count);
        Assert.Equal(10, item.StackLimit);

        // The compartment file does not exist until the mod's quit hook writes it.
        Assert.False(File.Exists(CompartmentFile));
        Mod.OnApplicationQuit();
        Assert.True(File.Exists(CompartmentFile));

        // The save folder is kept before leaving so the same save can be entered again; after
        // leaving, a fresh first pass must triple the new shelf and rebuild the compartment from
        // scratch.
        var folder = SaveFolder;
        Leave();
        Game(folder);
        WorldStorage();
        fridge = Furniture("Fridge", FridgeAt, FridgeSize);
        shelf = Storage("Shelf", 10);
        FirstPass();
        Assert.Equal(30, shelf.ItemSlots.Count);
        Assert.NotNull(CompartmentIn(fridge));
    }

    /// <summary>
    /// Expected limits from the originals: 10 becomes 30, 1 stays 1, the gun and its magazine are
    /// both set to 4 whatever they started at, and the product's 20 becomes 60.
    /// </summary>
    [Fact]
    public void StackLimitsAreTripledFromOriginalsWithGunsAndAmmoAtFour()
    {
        var plain = new ItemDefinition { ID = "t2_plain", StackLimit = 10 };
        var single = new ItemDefinition { ID = "t2_single", StackLimit = 1 };
        var magazine = new IntegerItemDefinition { ID = "t2_mag", StackLimit = 10 };
        var gun = Gun("t2_gun", magazine);
        var product = new ProductDefinition { ID = "t2_product", StackLimit = 20 };
        Game();
        var registry = Items(plain, single, gun, magazine, product);
        FirstPass();
        ItemDefinition[] all = [plain, single, gun, magazine, product];
        Assert.Equal([30, 1, 4, 4, 60], all.Select(item => item.StackLimit));

        // Another registry waking applies every size again from the same originals.
        Items();
        // Still 30 and 60 rather than 90 and 180, so sizing always works from the first values
        // seen, not from the current ones.
        Assert.Equal([30, 1, 4, 4, 60], all.Select(item => item.StackLimit));

        // A product made later can arrive already tripled; an ordinary item is sized from what it has.
        var made = new ProductDefinition { ID = "t2_made", StackLimit = 60 };
        var later = new ItemDefinition { ID = "t2_later", StackLimit = 60 };
        registry.AddToRegistry(made);
        registry.AddToRegistry(later);
        // The product's 60 is kept as it is, while the ordinary item triples 60 to 180.
        Assert.Equal(60, made.StackLimit);
        Assert.Equal(180, later.StackLimit);
    }

    /// <summary>
    /// The set and floor items are expected to take their limits from the stack limit settings (7
    /// and 1) instead of the tripled 30 that the third item keeps. A setting named broken is
    /// skipped with one log line, and one summary line lists the IDs that were set.
    /// </summary>
    [Fact]
    public void StackLimitSettingsHaveTheFinalSay()
    {
        var set = new ItemDefinition { ID = "t3_set", StackLimit = 10 };
        var floor = new ItemDefinition { ID = "T3_FLOOR", StackLimit = 10 };
        var other = new ItemDefinition { ID = "t3_other", StackLimit = 10 };
        Game();
        Items(set, floor, other);
        FirstPass();

        Assert.Equal(7, set.StackLimit);
        Assert.Equal(1, floor.StackLimit);
        Assert.Equal(30, other.StackLimit);
        Assert.Equal(1, Count("Skipped the stack limit setting \"broken\""));
        Assert.Equal(1, Count("Stack limit settings set"));
        Assert.Contains("Stack limit settings set T3_FLOOR, t3_set.", Log.ToString());
    }

    /// <summary>
    /// The gun and magazine are integer items whose value rides on the stack, so two of them may
    /// share a stack only when their values match. The test then checks that a changed value splits
    /// one unit off the stack first.
    /// </summary>
    [Fact]
    public void GunStacksHoldEqualValuesAndSplitBeforeTheValueChanges()
    {
        var magazine = new IntegerItemDefinition { ID = "t4_mag", StackLimit = 10 };
        var gun = Gun("t4_gun", magazine);
        var cuke = new ItemDefinition { ID = "t4_cuke", StackLimit = 10 };
        Game();
        Items(gun, magazine, cuke);
        var locker = Storage("Locker", 3);
        FirstPass();
        // Builds an instance of the given quantity and then sets its value.
        IntegerItemInstance Make(ItemDefinition def, int quantity, int value)
        {
            var instance = (IntegerItemInstance)def.GetDefaultInstance(quantity);
            instance.SetValue(value);
            return instance;
        }

        Assert.True(Make(gun, 1, 5).CanStackWith(Make(gun, 1, 5)));
        Assert.False(Make(gun, 1, 5).CanStackWith(Make(gun, 1, 7)));
        // The magazine is cast to the base type so the rule is checked through the base class's
        // CanStackWith too.
        Assert.False(((BaseItemInstance)Make(magazine, 1, 5)).CanStackWith(Make(magazine, 1, 7)));
        // Plain items with no value still stack as usual.
        Assert.True(cuke.GetDefaultInstance(1).CanStackWith(cuke.GetDefaultInstance(1)));

        var hotbar = Singleton<PlayerInventory>.Instance.hotbarSlots;
        var stack = Make(gun, 3, 7);
        hotbar[0].SetStoredItem(stack, false);
        var weapon = (Equippable_RangedWeapon)gun.Equippable;
        weapon.itemInstance = stack;
        // Firing a stack of 3 at value 7 leaves one unit in hotbar slot 0 at value 6, and moves
        // the other two, still at 7, into the next free hotbar slot.
        weapon.Fire();
        Assert.Equal((1, 6), (stack.Quantity, stack.Value));
        var rest = (IntegerItemInstance)hotbar[1].ItemInstance;
        Assert.Equal((2, 7), (rest.Quantity, rest.Value));

        weapon.itemInstance = rest;
        // Reloading the two-unit stack splits again, so one unit at 7 goes to hotbar slot 2 and
        // the stack that was reloaded drops to 1.
        weapon.Reload();
        Assert.Equal(1, rest.Quantity);
        Assert.Equal((1, 7), (hotbar[2].ItemInstance.Quantity, ((IntegerItemInstance)hotbar[2].ItemInstance).Value));

        var stored = Make(magazine, 2, 7);
        locker.ItemSlots[0].SetStoredItem(stored, false);
        // The same split happens inside storage: the changed unit stays in locker slot 0 at 7 - 3
        // = 4, and its untouched partner moves to slot 1 at 7.
        stored.ChangeValue(-3);
        Assert.Equal((1, 4), (stored.Quantity, stored.Value));
        Assert.Equal((1, 7), (locker.ItemSlots[1].ItemInstance.Quantity, ((IntegerItemInstance)locker.ItemSlots[1].ItemInstance).Value));
    }

    /// <summary>
    /// The fridge gets 16 slots in 4 rows and the bedside drawer gets 8 in 2 rows, both named by
    /// kind. None of the seven rejected objects gets a compartment; the last two differ from the
    /// others only in size.
    /// </summary>
    [Fact]
    public void CompartmentsAreBuiltIntoFurnitureOpenedAndSavedToTheirFile()
    {
        var item = new ItemDefinition { ID = "t5_item", StackLimit = 10 };
        var magazine = new IntegerItemDefinition { ID = "t5_mag", StackLimit = 10 };
        var product = new ProductDefinition { ID = "t5_product", StackLimit = 20 };
        Game();
        Items(item, magazine, product);
        WorldStorage();
        var fridge = Furniture("Fridge", FridgeAt, FridgeSize);
        var drawer = Furniture("Bedside_Drawer", new Vector3(2f, 0.3f, 3f), new Vector3(0.5f, 0.5f, 0.4f));
        // The door is made first, so the scan meets it before the wardrobe it belongs to.
        var door = new GameObject("Wardrobe_Door");
        var wardrobe = Furniture("Wardrobe", new Vector3(-2f, 0.9f, 3f), new Vector3(1f, 1.8f, 0.6f));
        door.transform.SetParent(wardrobe.transform, false);
        GameObject[] rejected =
        [
            Furniture("CashCounter", new Vector3(4f, 0.5f, 3f), Vector3.one),
            Furniture("Storage_Cabinet", new Vector3(6f, 0.5f, 3f), Vector3.one),
            Furniture("Cabinet_col_01", new Vector3(8f, 0.5f, 3f), Vector3.one),
            Furniture("Hairdresser", new Vector3(10f, 0.5f, 3f), Vector3.one),
            Furniture("Encounter_Zone", new Vector3(12f, 0.5f, 3f), Vector3.one),
            Furniture("Huge_Cabinet", new Vector3(14f, 0.5f, 3f), new Vector3(7f, 1f, 1f)),
            Furniture("Tiny_Cabinet", new Vector3(16f, 0.05f, 3f), new Vector3(0.1f, 0.1f, 0.1f)),
        ];
        FirstPass();

        Assert.All(rejected, furniture => Assert.Null(CompartmentIn(furniture)));
        Assert.NotNull(CompartmentIn(wardrobe));
        var cold = CompartmentIn(fridge);
        var small = CompartmentIn(drawer);
        // Besides its slot count, each compartment gets a display name and a row count.
        Assert.Equal(("Fridge", 16, 4), (cold.StorageEntityName, cold.ItemSlots.Count, cold.DisplayRowCount));
        Assert.Equal(("Drawer", 8, 2), (small.StorageEntityName, small.ItemSlots.Count, small.DisplayRowCount));
        // The baked GUID matches the entity's runtime GUID and differs between compartments.
        Assert.Equal(cold.BakedGUID, cold.GUID.ToString());
        Assert.NotEqual(cold.BakedGUID, small.BakedGUID);
        var guid = cold.BakedGUID;

        // Toggling an interactable on the drawer opens its compartment in the storage menu, with
        // the kind as title and an empty subtitle.
        drawer.AddComponent<InteractableToggleable>().Interacted();
        var menu = Singleton<StorageMenu>.Instance;
        Assert.Same(small, menu.OpenedStorageEntity);
        Assert.Equal(("Drawer", ""), (menu.TitleLabel.text, menu.SubtitleLabel.text));

        var quality = (ProductItemInstance)product.GetDefaultInstance(40);
        quality.Quality = EQuality.High;
        quality.PackagingID = "jar";
        var loaded = (IntegerItemInstance)magazine.GetDefaultInstance(2);
        loaded.SetValue(5);
        // Items go into slots 3, 5 and 6; after reloading they come back in slots 0 to 2, so saved
        // slots are loaded front first while keeping their order.
        cold.ItemSlots[3].SetStoredItem(item.GetDefaultInstance(25), false);
        cold.ItemSlots[5].SetStoredItem(quality, false);
        cold.ItemSlots[6].SetStoredItem(loaded, false);
        Mod.OnApplicationQuit();

        var folder = SaveFolder;
        Leave();
        Game(folder);
        Items(item, magazine, product);
        WorldStorage();
        fridge = Furniture("Fridge", FridgeAt, FridgeSize);
        FirstPass();
        cold = CompartmentIn(fridge);
        // The same fridge gets the same GUID in a new session. Product quality and packaging and
        // the magazine's value survive the round trip.
        Assert.Equal(guid, cold.BakedGUID);
        Assert.Equal(["t5_item x25", "t5_product x40 High jar", "t5_mag x2 5"], cold.ItemSlots.Take(3).Select(slot => slot.ItemInstance switch
        {
            ProductItemInstance packed => $"{packed.Definition.ID} x{packed.Quantity} {packed.Quality} {packed.PackagingID}",
            IntegerItemInstance value => $"{value.Definition.ID} x{value.Quantity} {value.Value}",
            var plain => $"{plain.Definition.ID} x{plain.Quantity}",
        }));
    }

    /// <summary>
    /// Shared by the Harmony postfix below: for each DeadDrop.Awake call it records whether the
    /// original method ran. Harmony passes false when a prefix has skipped it.
    /// </summary>
    private static readonly System.Collections.Generic.List<bool> DropWakes = [];
    private static void DropAwakePostfix(bool __runOriginal) => DropWakes.Add(__runOriginal);

    [Fact]
    public void CompartmentsStayOutOfTheGameSaveAreWrittenAfterItAndAreHoveredAndUsed()
    {
        // The postfix is patched onto DeadDrop.Awake so the test can see how the mod treats the
        // dead drop on the cloned template.
        new Harmony("MoreEpicerStorage.Tests.DeadDrop").Patch(AccessTools.Method(typeof(DeadDrop), nameof(DeadDrop.Awake)),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(JobTests), nameof(DropAwakePostfix))));
        Game();
        var template = WorldStorage();
        template.gameObject.AddComponent<DeadDrop>().Storage = template;
        var fridge = Furniture("Fridge", FridgeAt, FridgeSize);
        FirstPass();
        var cold = CompartmentIn(fridge);
        // The template's Awake ran normally, while the clone's Awake was skipped, and no DeadDrop
        // is left anywhere under the compartment.
        Assert.Equal([true, false], DropWakes);
        Assert.Null(cold.GetComponentInChildren<DeadDrop>(true));
        Assert.NotNull(template.GetComponent<DeadDrop>());

        // The compartment stays out of the game's own save. Only the template's GUID is written to
        // Storages.txt. Compartments go to their own file, keyed by a scene path such as
        // Main/Fridge.
        Assert.False(cold.ShouldSave());
        Assert.True(template.ShouldSave());
        Assert.False(File.Exists(CompartmentFile));
        UnityEngine.Object.FindObjectOfType<SaveManager>().Save();
        var gameSave = File.ReadAllText(Path.Combine(SaveFolder, "Storages.txt"));
        Assert.Contains(template.GUID.ToString(), gameSave);
        Assert.DoesNotContain(cold.BakedGUID, gameSave);
        Assert.Equal("Main/Fridge", (string)JObject.Parse(File.ReadAllText(CompartmentFile))["Compartments"][0]["Path"]);

        var manager = Singleton<InteractionManager>.Instance;
        // One tenth of a second of running is enough for the interaction manager to hover the
        // compartment, and CheckInteraction then opens it.
        Run(0.1f);
        Assert.NotNull(manager.HoveredInteractableObject);
        manager.CheckInteraction();
        Assert.Same(cold, Singleton<StorageMenu>.Instance.OpenedStorageEntity);

        // A layer 6 box collider placed at z 1.5 stops the hover, so compartments are hovered only
        // where nothing on that layer blocks them.
        var wall = new GameObject("Wall") { layer = 6 };
        wall.transform.position = new Vector3(0f, 1f, 1.5f);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.1f);
        Run(0.1f);
        Assert.Null(manager.HoveredInteractableObject);
    }

    /// <summary>
    /// Slots are tripled with a cap of 80, and the row count is the slot count divided by four,
    /// rounded up: 10 becomes 30 slots in 8 rows, and 40 becomes 80 in 20 rows.
    /// </summary>
    [Fact]
    public void StorageSlotsAreTripledUpToEightyAndCompartmentsKeepTheirOwn()
    {
        Game();
        WorldStorage();
        var fridge = Furniture("Fridge", FridgeAt, FridgeSize);
        var shelf = Storage("Shelf", 10);
        var crate = Storage("Crate", 40);
        FirstPass();
        Assert.Equal((30, 8), (shelf.ItemSlots.Count, shelf.DisplayRowCount));
        Assert.Equal((80, 20), (crate.ItemSlots.Count, crate.DisplayRowCount));

        // A second pass leaves storage that was already resized alone, and the fridge compartment
        // keeps its own 16.
        SecondPass();
        Assert.Equal((30, 80), (shelf.ItemSlots.Count, crate.ItemSlots.Count));
        Assert.Equal(16, CompartmentIn(fridge).ItemSlots.Count);
    }

    [Fact]
    public void StationCapacitiesAreRaisedOnce()
    {
        Game();
        var station = new GameObject("Station").AddComponent<Station>();
        FirstPass();
        // The first pass raises the station's capacity to 30. A second pass raises only the
        // station made later, from 40 to the cap of 80, and leaves the first at 30.
        Assert.Equal(30, station.ItemCapacity);
        var later = new GameObject("LaterStation").AddComponent<Station>();
        later.ItemCapacity = 40;
        SecondPass();
        Assert.Equal((30, 80), (station.ItemCapacity, later.ItemCapacity));
    }

    /// <summary>
    /// Nothing is handed out while the sleep is still running, even after a second. At its end an
    /// officer gets the m1911 and its magazine added after what they already hold, and only the
    /// pieces they lack. An officer who already carries a magazine and another gun gets nothing.
    /// </summary>
    [Fact]
    public void PoliceGetAPistolAndMagazineAfterSleepOnlyWhereMissing()
    {
        var magazine = new IntegerItemDefinition { ID = "m1911mag", StackLimit = 10 };
        var pistol = Gun("m1911", magazine);
        var revolver = Gun("revolver", new IntegerItemDefinition { ID = "revolvercylinder" });
        var sidearm = Gun("t9_sidearm", magazine);
        Game();
        Items(pistol, magazine, revolver, sidearm);
        var empty = Officer();
        var withRevolver = Officer(revolver);
        var armed = Officer(sidearm, magazine);
        FirstPass();

        var sleep = Singleton<SleepController>.Instance;
        sleep.StartSleep();
        Run(1f);
        Assert.Empty(Held(empty));
        sleep.EndSleep();
        Assert.Equal(["m1911", "m1911mag"], Held(empty));
        Assert.Equal(["revolver", "m1911", "m1911mag"], Held(withRevolver));
        Assert.Equal(["t9_sidearm", "m1911mag"], Held(armed));
    }

    /// <summary>
    /// Builds an officer with an NPCInventory holding one of each given item, then adds the
    /// PoliceOfficer component last.
    /// </summary>
    internal static PoliceOfficer Officer(params ItemDefinition[] holding)
    {
        var officer = new GameObject("Officer");
        var inventory = officer.AddComponent<NPCInventory>();
        foreach (var item in holding) inventory.InsertItem(item.GetDefaultInstance(1));
        return officer.AddComponent<PoliceOfficer>();
    }

    /// <summary>
    /// Lists the IDs of the filled slots in slot order, so tests can compare what an officer holds
    /// and in what order.
    /// </summary>
    internal static string[] Held(PoliceOfficer officer)
        => officer.Inventory.ItemSlots.Where(slot => slot.ItemInstance != null).Select(slot => slot.ItemInstance.Definition.ID).ToArray();
}
