/*
 * Raises each station's item capacity with the same rule as storage slots: triple the original,
 * never above the cap of 80. Originals are kept by instance id, so the second pass does not
 * compound, and a station spawned between passes is raised by the next one. ResetSession forgets
 * the originals for the next load.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.Stations;

namespace MoreEpicerStorage
{
    /// <summary>Triples station capacities from their originals, up to 80.</summary>
    public static class StationCaps
    {
        private static readonly Dictionary<int, int> Original = [];

        public static void ApplyAll()
        {
            var stations = UnityEngine.Object.FindObjectsOfType<Station>(true);
            if (stations == null) return;
            foreach (var station in stations)
            {
                if (station == null) continue;
                var id = station.GetInstanceID();
                if (!Original.ContainsKey(id)) Original[id] = station.ItemCapacity;
                station.ItemCapacity = StorageSlots.Enlarged(Original[id]);
            }
        }

        public static void ResetSession() => Original.Clear();
    }
}
