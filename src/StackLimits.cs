/*
 * Sets each item's stack limit from the limit first seen for its ID. Guns and ammo get 4, items
 * starting above 1 get triple, and the rest keep their value. StackLimitSettings.Resolve then has
 * the final say on every value. Originals are stored in Original, keyed by ID, so applying again
 * recomputes from the same base. ApplyAll runs from the mod's first pass and from each registry
 * Awake. AddToRegistry and OriginalOf send single items through Apply. Once a full pass has
 * finished, an unseen product ID has its original inferred.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;

namespace MoreEpicerStorage
{
    /// <summary>
    /// Triples the stack limit of every item from its original value, while guns and their
    /// ammo are held at 4. Original limits are remembered by item ID, so repeated passes do
    /// not compound the tripling.
    /// </summary>
    public static class StackLimits
    {
        /// <summary>
        /// False until the first full ApplyAll finishes, and never reset afterward.
        /// </summary>
        private static bool _baselineReady;

        public static void ApplyAll()
        {
            // Mark the gun magazines before sizing anything.
            GunStacks.DiscoverWeapons();

            var registry = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Registry>();
            if (registry == null) return;

            var items = registry.GetAllItems();
            if (items == null) return;

            // Two passes of the same sizing; the stored originals keep the second from compounding.
            for (var pass = 0; pass < 2; pass++)
            {
                for (var i = 0; i < items.Count; i++)
                    Apply(items[i]);
            }

            _baselineReady = true;
            StackLimitSettings.Announce();
        }

        public static void Apply(ItemDefinition def)
        {
            if (def == null || string.IsNullOrEmpty(def.ID)) return;
            GunStacks.Note(def);
            // An original is stored only the first time an ID is seen. Later calls reuse it, so
            // running Apply again is harmless.
            if (!Original.ContainsKey(def.ID)) Original[def.ID] = _baselineReady
                // After the first full pass, a product added later may already carry a
                // tripled limit, so its original is inferred instead.
                ? InferOriginal(def, def.StackLimit)
                : def.StackLimit;
            // For example, an original of 10 gives a desired value of 30, which Resolve may then
            // change.
            def.StackLimit = StackLimitSettings.Resolve(def, Desired(def, Original[def.ID]));
        }

        /// <summary>Holds a gun or magazine definition at a stack limit of 4.</summary>
        public static void LockSpecial(ItemDefinition def)
        {
            if (def == null || string.IsNullOrEmpty(def.ID)) return;
            // LockSpecial keeps any original already stored and always asks for 4, whatever the
            // item started with.
            if (!Original.ContainsKey(def.ID)) Original[def.ID] = def.StackLimit;
            def.StackLimit = StackLimitSettings.Resolve(def, 4);
        }

        /// <summary>The limit this item started with.</summary>
        public static int OriginalOf(ItemDefinition def)
        {
            // A null definition counts as an original limit of 1.
            if (def == null) return 1;
            if (!string.IsNullOrEmpty(def.ID) && Original.TryGetValue(def.ID, out var limit)) return limit;
            // Apply records the original as a side effect. An empty ID falls back to the current
            // limit, but never less than 1.
            Apply(def);
            return !string.IsNullOrEmpty(def.ID) && Original.TryGetValue(def.ID, out var inferred)
                ? inferred
                : Math.Max(1, def.StackLimit);
        }

        /// <summary>For a product, recovers a known original limit whose tripled value is the one seen.</summary>
        private static int InferOriginal(ItemDefinition def, int seen)
        {
            if (!IsProduct(def)) return seen;
            foreach (var entry in Original)
            {
                // For example, if a product is seen with 60 and some stored original is 20,
                // tripling 20 gives 60, so 20 is returned. An original of 1 stays 1 and can never
                // match a different seen value.
                var tripled = entry.Value > 1 ? entry.Value * 3 : entry.Value;
                if (entry.Value != seen && tripled == seen) return entry.Value;
            }
            return seen;
        }

        private static int Desired(ItemDefinition def, int original)
        {
            if (GunStacks.IsGunOrAmmo(def)) return 4;
            // For example, 20 becomes 60, while 1 stays 1.
            if (original > 1) return original * 3;
            return original;
        }

        private static bool IsProduct(ItemDefinition def)
        {
            // Matches when any type in the inheritance chain has "Product" in its name.
            for (var type = def.GetType(); type != null; type = type.BaseType)
            {
                if (type.Name.Contains("Product", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive and never cleared, so originals stay fixed across loads.
        /// </summary>
        private static readonly Dictionary<string, int> Original = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Catches items added after the first pass, such as drug products made later in a save.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Registry), "AddToRegistry")]
    internal static class RegistryAddPatch
    {
        /// <summary>
        /// Items registered after the first pass get the same sizing as the rest.
        /// </summary>
        private static void Postfix(ItemDefinition item) => StackLimits.Apply(item);
    }

    /// <summary>Applies sizes when a registry wakes.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Registry), "Awake")]
    internal static class RegistryAwakePatch
    {
        private static void Postfix()
        {
            // An exception is logged as a warning, so the registry's Awake still finishes.
            try { StackLimits.ApplyAll(); }
            catch (Exception ex) { MelonLogger.Warning("Stack limits were not applied: " + ex.Message); }
        }
    }
}
