/*
 * Keeps the add-on's own compartments out of the game's save and writes them itself, and gives
 * police officers their sidearm back after sleep. Storage entities whose GameObject name starts
 * with "MoreEpicerStorage" report that they should not be saved, and the compartments are written
 * to disk after each SaveManager.Save overload returns. Interaction, toggle and storage-menu hooks
 * pass the hovered or used object to BuiltinCompartments. While StorageSlots.PendingCloneGuid is
 * set, any DeadDrop that wakes is removed. CopLoadout shares a generation counter between sleep
 * patches, an OnSleepEnd hook and a polling coroutine, so only the newest pending restock runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MoreEpicerStorage
{
    public class CompartmentFile
    {
        public List<CompartmentRecord> Compartments { get; set; } = [];
    }

    public class CompartmentRecord
    {
        public string Path { get; set; }
        public List<SlotRecord> Slots { get; set; } = [];
    }

    /// <summary>
    /// One item stack in a compartment slot: item ID and count, with an optional numeric value and
    /// optional quality and packaging strings.
    /// </summary>
    public class SlotRecord
    {
        public string Id { get; set; }
        public int Quantity { get; set; }
        public int? Value { get; set; }
        public string Quality { get; set; }
        public string Packaging { get; set; }
    }

    [HarmonyPatch(typeof(WorldStorageEntity), nameof(WorldStorageEntity.ShouldSave))]
    internal static class BuiltInShouldSavePatch
    {
        /// <summary>
        /// The name match is ordinal and case-sensitive, and it only ever forces the result to
        /// false; for every other entity the game's own answer is kept.
        /// </summary>
        private static void Postfix(WorldStorageEntity __instance, ref bool __result)
        {
            if (__instance != null && __instance.gameObject.name
                .StartsWith("MoreEpicerStorage", StringComparison.Ordinal))
                __result = false;
        }
    }

    [HarmonyPatch]
    internal static class BuiltInSavePatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Returns every declared overload named Save, so the write runs after whichever one
            // the game calls.
            return AccessTools.GetDeclaredMethods(typeof(SaveManager))
                .Where(method => method.Name == nameof(SaveManager.Save));
        }

        private static void Postfix()
            => BuiltinCompartments.WriteToDisk();
    }

    [HarmonyPatch(typeof(InteractionManager), nameof(InteractionManager.LateUpdate))]
    internal static class CabinetHoverPatch
    {
        private static void Postfix(InteractionManager __instance)
            => BuiltinCompartments.HoverFallback(__instance);
    }

    [HarmonyPatch(typeof(InteractionManager), nameof(InteractionManager.CheckInteraction))]
    internal static class CabinetUsePatch
    {
        /// <summary>
        /// The same fallback also runs before the interaction check, on top of the LateUpdate
        /// postfix, so its effect is in place when the check looks at the hover.
        /// </summary>
        private static void Prefix(InteractionManager __instance)
            => BuiltinCompartments.HoverFallback(__instance);
    }

    [HarmonyPatch(typeof(InteractableObject), nameof(InteractableObject.StartInteract))]
    internal static class DrawerInteractPatch
    {
        private static void Postfix(InteractableObject __instance)
            => BuiltinCompartments.OpenFrom(__instance);
    }

    [HarmonyPatch(typeof(DeadDrop), nameof(DeadDrop.Awake))]
    internal static class CabinetDropAwakePatch
    {
        private static bool Prefix(DeadDrop __instance)
        {
            // With no pending clone GUID (null or empty), the DeadDrop wakes normally.
            if (string.IsNullOrEmpty(StorageSlots.PendingCloneGuid))
                return true;

            // Destroys only the DeadDrop component, not its GameObject; returning false then skips
            // the original Awake.
            Object.Destroy(__instance);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class CabinetMenuPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Patches every Open overload so each way of opening the menu reaches PaintIfOurs.
            return AccessTools.GetDeclaredMethods(typeof(StorageMenu))
                .Where(method => method.Name == nameof(StorageMenu.Open));
        }

        private static void Postfix(StorageMenu __instance)
            => BuiltinCompartments.PaintIfOurs(__instance);
    }

    [HarmonyPatch(typeof(InteractableToggleable), nameof(InteractableToggleable.Interacted))]
    internal static class DrawerTogglePatch
    {
        private static void Postfix(InteractableToggleable __instance)
        {
            if (__instance == null) return;

            // Prefers the toggle's linked IntObj and falls back to an InteractableObject on the
            // same GameObject.
            var target = __instance.IntObj
                ?? __instance.GetComponent<InteractableObject>();
            BuiltinCompartments.OpenFrom(target);
        }
    }

    internal static class CopLoadout
    {
        private const string PistolId = "m1911";
        private const string MagazineId = "m1911mag";

        /// <summary>
        /// Raised by Reset and by each RestockAfterSleep; a waiting coroutine compares it with its
        /// own number and gives up once it has moved on.
        /// </summary>
        private static int _generation;
        /// <summary>
        /// Never cleared by Reset, so the morning message is logged at most once per process.
        /// </summary>
        private static bool _announced;
        /// <summary>
        /// Only the first per-officer failure is logged; later ones are silent.
        /// </summary>
        private static bool _loggedFailure;
        /// <summary>
        /// Cleared by Reset so that EnsureHook subscribes again to a new SleepController.
        /// </summary>
        private static bool _hooked;
        private static bool _loggedHookFailure;
        private static ItemDefinition _pistol;
        private static ItemDefinition _magazine;

        /// <summary>
        /// Cancels any pending restock, drops cached item definitions so they are looked up again,
        /// and lets the sleep-end hook be added again.
        /// </summary>
        public static void Reset()
        {
            _generation++;
            _pistol = null;
            _magazine = null;
            _hooked = false;
        }

        public static void Register(Harmony harmony)
        {
            // Every SleepController method whose name starts with "RpcLogic___StartSleep" gets the
            // same postfix, so those calls also start the delayed restock; when none match,
            // nothing is patched.
            var postfix = new HarmonyMethod(AccessTools.Method(
                typeof(CopSleepEndPatch), "Postfix"));

            foreach (var method in AccessTools.GetDeclaredMethods(
                typeof(SleepController)))
            {
                if (!method.Name.StartsWith(
                    "RpcLogic___StartSleep"))
                    continue;

                harmony.Patch(method, postfix: postfix);
            }
        }

        public static void EnsureHook()
        {
            // Does nothing until a SleepController instance exists; after one successful
            // subscription later calls return here until Reset.
            if (_hooked || !NetworkSingleton<SleepController>.InstanceExists
                || NetworkSingleton<SleepController>.Instance == null)
                return;

            try
            {
                // The managed delegate is converted to an Il2Cpp Action so it can be added to the
                // game's OnSleepEnd event.
                var action = DelegateSupport
                    .ConvertDelegate<Il2CppSystem.Action>(
                        new Action(RestockAll));
                NetworkSingleton<SleepController>.Instance.OnSleepEnd += action;
                _hooked = true;
            }
            catch (Exception exception)
            {
                // A failed hook leaves _hooked false, so later calls retry, but only the first
                // failure is logged.
                if (_loggedHookFailure) return;
                _loggedHookFailure = true;
                MelonLogger.Warning(
                    "Cop morning restock was not hooked: "
                    + exception.Message);
            }
        }

        // Restock once the sleep that was seen has ended, or after the
        // timeout; a newer sleep cancels this one.
        public static void RestockAfterSleep()
        {
            // Pre-increment makes this coroutine's number the current one, which invalidates any
            // earlier coroutine still waiting.
            int generation = ++_generation;
            MelonCoroutines.Start(RestockWhenMorning(generation));
        }

        private static IEnumerator RestockWhenMorning(int generation)
        {
            float waited = 0f;
            bool sawSleep = false;

            // Polls every 0.25 real seconds for at most 20 seconds (80 polls). Example: sleep is
            // first seen at 0.5s and ends at 5.5s, so the loop breaks then; if sleep is never
            // seen, the restock runs after the 20s timeout.
            while (waited < 20f && generation == _generation)
            {
                bool sleeping = NetworkSingleton<SleepController>.InstanceExists
                    && NetworkSingleton<SleepController>.Instance != null
                    && NetworkSingleton<SleepController>.Instance.IsSleepInProgress;

                if (sleeping) sawSleep = true;
                else if (sawSleep) break;

                yield return new WaitForSecondsRealtime(0.25f);
                waited += 0.25f;
            }

            // A later RestockAfterSleep or Reset during the wait changes _generation, and this
            // coroutine then ends without restocking.
            if (generation == _generation) RestockAll();
        }

        public static void RestockAll()
        {
            try
            {
                // Passing true includes inactive officers as well as active ones.
                var officers = Object.FindObjectsOfType<PoliceOfficer>(true);
                if (officers == null) return;

                for (int i = 0; i < officers.Length; i++) Ensure(officers[i]);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning(
                    "Cop pistols were not restocked: " + exception.Message);
            }

            // Runs even when the loop threw, so the message is still logged once.
            Announce();
        }

        public static void Ensure(PoliceOfficer officer)
        {
            if (officer == null) return;

            // Each officer's failure is caught here so one bad inventory does not stop the rest of
            // the loop.
            try { Ensure(officer.Inventory); }
            catch (Exception exception)
            {
                if (_loggedFailure) return;
                _loggedFailure = true;
                MelonLogger.Warning(
                    "A cop's pistol was not restocked: " + exception.Message);
            }
        }

        private static void Ensure(NPCInventory inventory)
        {
            if (inventory == null) return;

            // Any pistol-like weapon or listed ammo counts, so an officer already holding one is
            // not given the m1911 item.
            if (!Has(inventory, IsPistol)) Give(inventory, Pistol());
            if (!Has(inventory, IsMagazine)) Give(inventory, Magazine());
        }

        private static void Give(NPCInventory inventory, ItemDefinition definition)
        {
            // Skips a missing definition, an empty ID, or an item with the same ID already present
            // (case-insensitive); otherwise one item is inserted only if it fits.
            if (definition == null || string.IsNullOrEmpty(definition.ID)
                || HasId(inventory, definition.ID)) return;

            var instance = definition.GetDefaultInstance(1);
            if (instance == null || !inventory.CanItemFit(instance)) return;
            inventory.InsertItem(instance, true);
        }

        private static bool Has(
            NPCInventory inventory, Func<ItemDefinition, bool> match)
        {
            var slots = inventory.ItemSlots;
            if (slots == null) return false;

            for (int i = 0; i < slots.Count; i++)
            {
                // Empty slots, or slots without an instance or definition, are skipped.
                var definition = slots[i]?.ItemInstance?.Definition;
                if (definition != null && match(definition)) return true;
            }

            return false;
        }

        private static bool HasId(NPCInventory inventory, string id)
            => Has(inventory, definition => string.Equals(
                definition.ID, id, StringComparison.OrdinalIgnoreCase));

        private static bool IsPistol(ItemDefinition definition)
        {
            if (string.Equals(definition.ID, PistolId, StringComparison.OrdinalIgnoreCase))
                return true;

            // Any ranged weapon other than a revolver or a shotgun counts as a pistol.
            try
            {
                var equippable = definition.Equippable;
                // Example: a ranged weapon with ID "revolver" returns false here, so its holder is
                // still given the m1911 unless one is already present.
                return equippable != null
                    && equippable.TryCast<Equippable_RangedWeapon>() != null
                    && !string.Equals(definition.ID, "revolver", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(definition.ID, "pumpshotgun", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(definition.ID, "shotgun", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static bool IsMagazine(ItemDefinition definition)
        {
            // A revolver cylinder or shotgun shell also counts, so an officer carrying either is
            // not given an m1911 magazine.
            return string.Equals(definition.ID, MagazineId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(definition.ID, "revolvercylinder", StringComparison.OrdinalIgnoreCase)
                || string.Equals(definition.ID, "shotgunshell", StringComparison.OrdinalIgnoreCase);
        }

        private static ItemDefinition Pistol()
        {
            // A null lookup is not cached, so it is retried on the next call; a found definition
            // is kept until Reset.
            if (_pistol is null) _pistol = Registry.GetItem(PistolId);
            return _pistol;
        }

        private static ItemDefinition Magazine()
        {
            if (_magazine is null) _magazine = Registry.GetItem(MagazineId);
            return _magazine;
        }

        private static void Announce()
        {
            if (_announced) return;
            _announced = true;
            MelonLogger.Msg("Cops get a pistol and magazine again each morning.");
        }
    }

    [HarmonyPatch(typeof(SleepController), nameof(SleepController.StartSleep))]
    internal static class CopSleepEndPatch
    {
        /// <summary>
        /// Each StartSleep call starts a fresh wait and cancels any earlier one through the
        /// generation counter.
        /// </summary>
        private static void Postfix() => CopLoadout.RestockAfterSleep();
    }
}
