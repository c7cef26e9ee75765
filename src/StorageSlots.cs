/*
 * Enlarges every storage entity's slots with the stack-limit rule: triple the original count,
 * never above Cap. Originals are kept by instance id, so a second pass recomputes from the same
 * base. Built-in compartments are marked exact and keep the count they were given. While
 * PendingCloneSlots is set, a storage that wakes up takes that count before its slots are made.
 * ResetSession forgets the originals and exact marks for the next load.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;

namespace MoreEpicerStorage
{
    /// <summary>
    /// Raises storage slot counts to triple their original, up to 80, and gives built-in
    /// compartments their exact size.
    /// </summary>
    public static class StorageSlots
    {
        public const int Cap = 80;

        /// <summary>GUID of the compartment clone being instantiated, or null.</summary>
        public static string PendingCloneGuid;
        /// <summary>Slot count of the compartment clone being instantiated, or null.</summary>
        public static int? PendingCloneSlots;

        private static readonly Dictionary<int, int> Original = [];
        private static readonly HashSet<int> Exact = [];

        public static void Register(HarmonyLib.Harmony harmony)
        {
            var awake = HarmonyLib.AccessTools.Method(typeof(StorageEntity), "Awake");
            if (awake == null) return;
            harmony.Patch(awake, prefix: new HarmonyLib.HarmonyMethod(
                HarmonyLib.AccessTools.Method(typeof(StorageSlots), nameof(AwakePrefix))));
        }

        /// <summary>A clone waking inside Instantiate makes only the slots it was given.</summary>
        private static void AwakePrefix(StorageEntity __instance)
        {
            if (__instance == null || !PendingCloneSlots.HasValue) return;
            __instance.SlotCount = PendingCloneSlots.Value;
            __instance.DisplayRowCount = Rows(PendingCloneSlots.Value);
        }

        public static void ExpandAll()
        {
            var storages = UnityEngine.Object.FindObjectsOfType<StorageEntity>(true);
            if (storages == null) return;
            foreach (var storage in storages)
            {
                if (storage == null) continue;
                var id = storage.GetInstanceID();
                if (Exact.Contains(id)) continue;
                // The first count seen is the original; later passes size from it again.
                if (!Original.ContainsKey(id)) Original[id] = Count(storage);
                var slots = Enlarged(Original[id]);
                Resize(storage, slots, Rows(slots));
            }
        }

        public static void MarkExact(StorageEntity storage, int slots, int rows)
        {
            if (storage == null) return;
            Exact.Add(storage.GetInstanceID());
            Resize(storage, slots, rows);
        }

        public static void ResetSession()
        {
            Original.Clear();
            Exact.Clear();
        }

        /// <summary>
        /// The stack-limit rule for counts: for example 10 becomes 30 and 40 becomes 80, while 1
        /// stays 1 and a count already above the cap is never lowered.
        /// </summary>
        internal static int Enlarged(int original)
            => original > 1 ? Math.Max(original, Math.Min(Cap, original * 3)) : original;

        /// <summary>Four slots to a row, as the menu shows them.</summary>
        private static int Rows(int slots) => Math.Max(1, (slots + 3) / 4);

        private static int Count(StorageEntity storage)
            => storage.ItemSlots != null ? storage.ItemSlots.Count : storage.SlotCount;

        private static void Resize(StorageEntity storage, int slots, int rows)
        {
            storage.ItemSlots ??= new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            var list = storage.ItemSlots;
            while (list.Count < slots) list.Add(new ItemSlot());
            // Only empty slots are taken away, so nothing stored is lost.
            while (list.Count > slots && list[list.Count - 1]?.ItemInstance == null) list.RemoveAt(list.Count - 1);
            storage.SlotCount = list.Count;
            storage.DisplayRowCount = rows;
        }
    }
}
