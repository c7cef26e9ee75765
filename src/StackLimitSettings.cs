/*
 * The mod's preferences: one entry that maps item IDs to stack limits, written as "id=limit"
 * pairs separated by commas or semicolons and empty by default. Resolve returns the override for
 * an item's ID, never below 1, and otherwise the limit the mod wants. The entry is parsed again
 * only when its text changes; a malformed pair is skipped with one warning.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppScheduleOne.ItemFramework;

namespace MoreEpicerStorage
{
    /// <summary>Per-item stack limit overrides that have the final say.</summary>
    public static class StackLimitSettings
    {
        private const string Category = "MoreEpicerStorage";

        private static MelonPreferences_Entry<string> _overrides;
        private static string _parsedFrom;
        private static readonly Dictionary<string, int> Parsed = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>IDs whose limit an override set, for Announce.</summary>
        private static readonly SortedSet<string> Applied = new(StringComparer.OrdinalIgnoreCase);
        private static bool _announced;

        public static void EnsureCategory()
        {
            if (_overrides != null) return;
            var category = MelonPreferences.CreateCategory(Category);
            _overrides = category.CreateEntry("StackLimitOverrides", "",
                "Stack limit overrides", "Item IDs with the stack limit each should have, as id=limit, separated by commas.");
            MelonPreferences.Save();
        }

        public static int Resolve(ItemDefinition def, int desired)
        {
            if (def == null || string.IsNullOrEmpty(def.ID)) return desired;
            if (!Overrides().TryGetValue(def.ID, out var limit)) return desired;
            Applied.Add(def.ID);
            return Math.Max(1, limit);
        }

        public static void Announce()
        {
            if (_announced || Applied.Count == 0) return;
            _announced = true;
            MelonLogger.Msg("Stack limit settings set " + string.Join(", ", Applied) + ".");
        }

        private static Dictionary<string, int> Overrides()
        {
            var raw = _overrides?.Value ?? "";
            if (raw == _parsedFrom) return Parsed;
            _parsedFrom = raw;
            Parsed.Clear();
            bool warned = false;
            foreach (var pair in raw.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = pair.Split('=', StringSplitOptions.TrimEntries);
                if (parts.Length == 2 && parts[0].Length > 0 && int.TryParse(parts[1], out var limit))
                {
                    Parsed[parts[0]] = limit;
                    continue;
                }
                if (warned) continue;
                warned = true;
                MelonLogger.Warning("Skipped the stack limit setting \"" + pair + "\"; write it as id=limit.");
            }
            return Parsed;
        }
    }
}
