// The rules and error paths the jobs rest on.
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;
using static StandIn.SaveScene;

namespace MoreEpicerStorage.Tests;

public class RuleTests : HostTest
{
    /// <summary>
    /// Unreadable JSON gives one log line and leaves the compartment empty. In a readable file,
    /// only the bad entries are skipped: an unknown ID, a zero quantity and null slots or
    /// compartments.
    /// </summary>
    [Fact]
    public void CompartmentFileErrorsSkipOnlyWhatIsBroken()
    {
        var item = new ItemDefinition { ID = "t10_item", StackLimit = 10 };
        Game();
        Items(item);
        WorldStorage();
        var fridge = Furniture("Fridge", FridgeAt, FridgeSize);
        Directory.CreateDirectory(SaveFolder);
        File.WriteAllText(CompartmentFile, "{ not json");
        FirstPass();
        Assert.Equal(1, Count("Could not read built-in storage"));
        Assert.All(CompartmentIn(fridge).ItemSlots, slot => Assert.Null(slot.ItemInstance));

        var folder = SaveFolder;
        Leave();
        File.WriteAllText(Path.Combine(folder, "MoreEpicerStorage.json"), """
            { "Compartments": [
              { "Path": "Main/Fridge", "Slots": [
                { "Id": "t10_unknown", "Quantity": 3 }, { "Id": "t10_item", "Quantity": 0 }, null,
                { "Id": "t10_item", "Quantity": 4 } ] },
              { "Path": "Main/Gone", "Slots": [ { "Id": "t10_item", "Quantity": 2 } ] },
              null ] }
            """);
        Game(folder);
        Items(item);
        WorldStorage();
        fridge = Furniture("Fridge", FridgeAt, FridgeSize);
        FirstPass();
        var held = CompartmentIn(fridge).ItemSlots.Where(slot => slot.ItemInstance != null).ToList();
        // Only the four of t10_item survive, and they land in slot 0, because entries that are
        // skipped take up no slot.
        Assert.Equal(("t10_item", 4), (held.Single().ItemInstance.Definition.ID, held.Single().ItemInstance.Quantity));
        Assert.Same(held.Single(), CompartmentIn(fridge).ItemSlots[0]);

        // A compartment whose path matches no furniture in this session is still written back on
        // save.
        Object.FindObjectOfType<SaveManager>().Save();
        Assert.Contains("Main/Gone", File.ReadAllText(CompartmentFile));
    }

    /// <summary>
    /// Across two passes, a scene with no world storage to clone gets no compartment and only one
    /// warning.
    /// </summary>
    [Fact]
    public void WithoutAWorldStorageFurnitureStaysCosmeticWithOneWarning()
    {
        Game();
        var fridge = Furniture("Fridge", FridgeAt, FridgeSize);
        FirstPass();
        SecondPass();
        Assert.Null(CompartmentIn(fridge));
        Assert.Equal(1, Count("No world storage was found to clone"));
    }

    /// <summary>
    /// The two renderer bounds span y 0.1 to 0.7 and y 1.1 to 1.9, leaving a gap. That gives two
    /// compartments with their own GUIDs: a 16-slot Closet and an 8-slot Drawer. They are sorted by
    /// name so the comparison does not depend on component order.
    /// </summary>
    [Fact]
    public void FurnitureWithSeparateBandsGetsOneCompartmentPerBand()
    {
        Game();
        WorldStorage();
        var wardrobe = new GameObject("Wardrobe");
        wardrobe.transform.position = new Vector3(0f, 0f, 3f);
        foreach (var (name, y, height) in new[] { ("Top", 1.5f, 0.8f), ("Bottom", 0.4f, 0.6f) })
        {
            var part = new GameObject(name);
            part.transform.SetParent(wardrobe.transform, false);
            part.AddComponent<Renderer>().bounds = new Bounds(new Vector3(0f, y, 3f), new Vector3(1f, height, 0.6f));
        }
        FirstPass();

        var bands = wardrobe.GetComponentsInChildren<Il2CppScheduleOne.Storage.WorldStorageEntity>(true)
            .OrderBy(storage => storage.StorageEntityName).ToList();
        Assert.Equal([("Closet", 16), ("Drawer", 8)], bands.Select(storage => (storage.StorageEntityName, storage.ItemSlots.Count)));
        Assert.NotEqual(bands[0].BakedGUID, bands[1].BakedGUID);
    }

    [Fact]
    public void AGunStackInAFullStorageIsLeftUnchangedWithOneWarning()
    {
        var magazine = new IntegerItemDefinition { ID = "t12_mag", StackLimit = 10 };
        Game();
        Items(Gun("t12_gun", magazine), magazine);
        var locker = Storage("Locker", 1);
        FirstPass();
        var stack = (IntegerItemInstance)magazine.GetDefaultInstance(2);
        stack.SetValue(7);
        locker.ItemSlots[0].SetStoredItem(stack, false);

        // With the locker's only slot taken, neither a set nor a change of value touches the
        // stack. Nothing spills into the hotbar, and the two attempts still log just one warning.
        stack.SetValue(3);
        stack.ChangeValue(-1);
        Assert.Equal((2, 7), (stack.Quantity, stack.Value));
        Assert.All(Singleton<PlayerInventory>.Instance.hotbarSlots, slot => Assert.Null(slot.ItemInstance));
        Assert.Equal(1, Count("No free slot for the rest of a gun stack"));
    }

    [Fact]
    public void OnlyTheNewestPendingRestockRunsWhenASleepNeverEnds()
    {
        var magazine = new IntegerItemDefinition { ID = "m1911mag", StackLimit = 10 };
        Game();
        Items(Gun("m1911", magazine), magazine);
        var officer = JobTests.Officer();
        var sleep = Singleton<SleepController>.Instance;

        // The sleep is started twice and never ended. Twenty-eight seconds after the first start,
        // the first pending restock has handed out nothing. Ten seconds more after that, one
        // restock has delivered exactly one pistol and one magazine.
        sleep.StartSleep();
        Run(10f);
        sleep.StartSleep();
        Run(18f);
        Assert.Empty(JobTests.Held(officer));
        Run(10f);
        Assert.Equal(["m1911", "m1911mag"], JobTests.Held(officer));
    }
}
