// Stand-in for the game's own types, which can't be had here: items and their instances, slots,
// storages, the registry, menus, interaction, saving, sleep, police inventories and a station.
// Each does the plain work the mod relies on; the game's own UI, AI and networking are not rebuilt.
// Methods the mod patches are kept out of line so Harmony can patch them at run time.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using SlotList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>;

namespace Il2CppScheduleOne
{
    public sealed class Registry : MonoBehaviour
    {
        private static Registry instance;
        private readonly Il2CppSystem.Collections.Generic.List<ItemDefinition> items = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() => instance = this;

        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems() => items;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddToRegistry(ItemDefinition item) => items.Add(item);

        public static ItemDefinition GetItem(string id)
            => (UnityEngine.Object)instance == null ? null
                : instance.items.FirstOrDefault(item => string.Equals(item.ID, id, StringComparison.OrdinalIgnoreCase));
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;
        public static T Instance => (UnityEngine.Object)_instance == null ? null : _instance;
        public static bool InstanceExists => Instance != null;
        protected virtual void Awake() => _instance = (T)this;
    }

    public abstract class PlayerSingleton<T> : Singleton<T> where T : PlayerSingleton<T> { }
    public abstract class NetworkSingleton<T> : Singleton<T> where T : NetworkSingleton<T> { }
}

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public abstract class BaseItemInstance : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanStackWith(BaseItemInstance other, bool checkQuantities = true)
            => other != null && other.GetType() == GetType();
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public interface IItemSlotOwner { }

    public enum EQuality { Low, Standard, High }

    public class ItemDefinition : UnityEngine.Object
    {
        public string ID;
        public int StackLimit = 10;
        public Equipping.Equippable Equippable;

        public virtual ItemInstance GetDefaultInstance(int quantity = 1)
            => new ItemInstance { Definition = this, Quantity = quantity };
    }

    public class IntegerItemDefinition : ItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1)
            => new IntegerItemInstance { Definition = this, Quantity = quantity };
    }

    public class ItemInstance : Core.Items.Framework.BaseItemInstance
    {
        public ItemDefinition Definition;
        public int Quantity { get; internal set; }

        public void SetQuantity(int quantity) => Quantity = quantity;

        public ItemInstance GetCopy(int quantity)
        {
            var copy = (ItemInstance)MemberwiseClone();
            copy.Quantity = quantity;
            return copy;
        }

        // Two instances stack when they hold the same item and, if asked, fit in one stack.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanStackWith(ItemInstance other, bool checkQuantities = true)
            => base.CanStackWith(other, checkQuantities) && other.Definition == Definition
               && (!checkQuantities || Quantity + other.Quantity <= Definition.StackLimit);
    }

    public class IntegerItemInstance : ItemInstance
    {
        public int Value { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue(int value) => Value = value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeValue(int change) => Value += change;
    }

    public class QualityItemInstance : ItemInstance
    {
        public EQuality Quality = EQuality.Standard;
    }

    public sealed class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }
        public void SetStoredItem(ItemInstance instance, bool network) => ItemInstance = instance;
        public void ClearStoredInstance(bool network) => ItemInstance = null;
        public void SetQuantity(int quantity, bool network) => ItemInstance?.SetQuantity(quantity);
    }
}

namespace Il2CppScheduleOne.Product
{
    public sealed class ProductItemInstance : QualityItemInstance
    {
        public string PackagingID;
    }

    public sealed class ProductDefinition : ItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1)
            => new ProductItemInstance { Definition = this, Quantity = quantity };
    }
}

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : MonoBehaviour
    {
        public ItemInstance itemInstance;
    }

    public class Equippable_RangedWeapon : Equippable
    {
        public ItemDefinition Magazine;
        public int MagazineSize = 7;
        public IntegerItemInstance weaponItem => itemInstance as IntegerItemInstance;
        public int Ammo => weaponItem?.Value ?? 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Fire() { if (Ammo > 0) weaponItem.ChangeValue(-1); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Reload() => weaponItem?.SetValue(MagazineSize);
    }

    public class Equippable_Revolver : Equippable_RangedWeapon { }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour, IItemSlotOwner
    {
        public int SlotCount = 10;
        public int DisplayRowCount = 3;
        public string StorageEntityName = "Storage";
        public string StorageEntitySubtitle = "";
        public float MaxAccessDistance = 3f;
        public SlotList ItemSlots = new();
        public bool IsOpened { get; internal set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            ItemSlots = new SlotList();
            for (var index = 0; index < SlotCount; index++) ItemSlots.Add(new ItemSlot());
        }
    }

    public class WorldStorageEntity : StorageEntity
    {
        public string BakedGUID;
        public Il2CppSystem.Guid GUID { get; private set; }
        public void SetGUID(Il2CppSystem.Guid guid) => GUID = guid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool ShouldSave() => true;
    }

    public sealed class StorageEntityInteractable : Interaction.InteractableObject { }
}

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractableState { Default, Disabled }

        public string message = "";
        public float MaxInteractionRange = 3f;
        public bool LimitInteractionAngle = true;
        public EInteractableState interactionState;
        public Collider displayLocationCollider;
        public Transform displayLocationPoint;

        public void SetMessage(string text) => message = text;
        public void SetInteractableState(EInteractableState state) => interactionState = state;
        // The prompt on screen is the game's UI, which is not rebuilt.
        public void Hovered() { }
        public void ShowMessage() { }

        // What using a plain interactable does is up to whoever listens to it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartInteract() { }
    }

    public class InteractableToggleable : MonoBehaviour
    {
        public InteractableObject IntObj;
        public bool IsActivated { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interacted() => IsActivated = !IsActivated;
    }

    public sealed class InteractionManager : DevUtilities.Singleton<InteractionManager>
    {
        public LayerMask Interaction_SearchMask;
        public InteractableObject HoveredInteractableObject { get; private set; }
        public InteractableObject HoveredValidInteractableObject { get; private set; }

        // The game's own hover search is not rebuilt, so each frame starts with nothing hovered.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            HoveredInteractableObject = null;
            HoveredValidInteractableObject = null;
        }

        // The host calls this when the player presses the interact key.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckInteraction()
        {
            if (HoveredValidInteractableObject != null) HoveredValidInteractableObject.StartInteract();
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    public sealed class Supplier : MonoBehaviour { }

    public sealed class SupplierStash : MonoBehaviour
    {
        public WorldStorageEntity Storage;
        public Supplier Supplier;
    }

    public sealed class DeadDrop : MonoBehaviour
    {
        public WorldStorageEntity Storage;

        // The game's own drop bookkeeping is not rebuilt.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public sealed class LoadManager : MonoBehaviour
    {
        public bool IsGameLoaded { get; set; }
        public string LoadedGameFolderPath { get; set; }
    }

    public sealed class SaveManager : MonoBehaviour
    {
        // Writes one line per world storage that asks to be saved: its GUID, name and stacks.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            var folder = FindObjectOfType<LoadManager>()?.LoadedGameFolderPath;
            if (string.IsNullOrEmpty(folder)) return;
            var lines = FindObjectsOfType<WorldStorageEntity>().Where(storage => storage.ShouldSave())
                .Select(storage => storage.GUID + "\t" + storage.StorageEntityName + "\t" + string.Join(",",
                    storage.ItemSlots.Where(slot => slot.ItemInstance != null)
                        .Select(slot => slot.ItemInstance.Definition.ID + "x" + slot.ItemInstance.Quantity)));
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "Storages.txt"), lines);
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public sealed class TextLabel
    {
        public string text { get; set; }
    }

    public sealed class StorageMenu : DevUtilities.Singleton<StorageMenu>
    {
        public TextLabel TitleLabel { get; } = new();
        public TextLabel SubtitleLabel { get; } = new();
        public StorageEntity OpenedStorageEntity { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(string title, string subtitle, IItemSlotOwner owner, StorageEntity entity)
        {
            TitleLabel.text = title;
            SubtitleLabel.text = subtitle;
            OpenedStorageEntity = entity ?? owner as StorageEntity;
            if (OpenedStorageEntity != null) OpenedStorageEntity.IsOpened = true;
        }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public sealed class NPCInventory : MonoBehaviour
    {
        public SlotList ItemSlots = new();

        private void Awake()
        {
            for (var index = 0; index < 5; index++) ItemSlots.Add(new ItemSlot());
        }

        public bool CanItemFit(ItemInstance item) => Target(item) != null;

        public void InsertItem(ItemInstance item, bool network = true)
        {
            var slot = Target(item);
            if (slot == null) return;
            if (slot.ItemInstance == null) slot.SetStoredItem(item, network);
            else slot.SetQuantity(slot.ItemInstance.Quantity + item.Quantity, network);
        }

        // A stack it can join comes first, then an empty slot.
        private ItemSlot Target(ItemInstance item)
            => ItemSlots.FirstOrDefault(slot => slot.ItemInstance != null && slot.ItemInstance.CanStackWith(item))
               ?? ItemSlots.FirstOrDefault(slot => slot.ItemInstance == null);
    }
}

namespace Il2CppScheduleOne.Police
{
    public sealed class PoliceOfficer : MonoBehaviour
    {
        public NPCs.NPCInventory Inventory => GetComponent<NPCs.NPCInventory>();
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public sealed class SleepController : DevUtilities.NetworkSingleton<SleepController>
    {
        public Il2CppSystem.Action OnSleepEnd;
        public bool IsSleepInProgress { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartSleep() => RpcLogic___StartSleep();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RpcLogic___StartSleep() => IsSleepInProgress = true;

        // The host calls this when the night has passed.
        public void EndSleep()
        {
            IsSleepInProgress = false;
            OnSleepEnd?.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player : MonoBehaviour { }

    public sealed class PlayerCamera : DevUtilities.PlayerSingleton<PlayerCamera>
    {
        public Camera Camera;
    }

    public sealed class PlayerInventory : DevUtilities.PlayerSingleton<PlayerInventory>
    {
        public SlotList hotbarSlots = new();

        protected override void Awake()
        {
            base.Awake();
            for (var index = 0; index < 8; index++) hotbarSlots.Add(new ItemSlot());
        }

        public SlotList GetAllInventorySlots()
        {
            var all = new SlotList();
            all.AddRange(hotbarSlots);
            return all;
        }
    }
}

namespace Il2CppScheduleOne.Stations
{
    public sealed class Station : MonoBehaviour
    {
        public int ItemCapacity = 10;
    }
}
