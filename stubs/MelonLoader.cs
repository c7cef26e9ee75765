// Stand-in for the mod loader, which can't be had here: the mod base class, a console logger,
// coroutines stepped by the stand-in host loop, and preferences kept in a file under UserData.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader.Utils;
using UnityEngine;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        // The loader creates it for each mod; the host hands it in.
        public HarmonyLib.Harmony HarmonyInstance { get; set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine("[Msg] " + text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
    }

    public static class MelonCoroutines
    {
        private sealed class Routine { public IEnumerator Body; public float ResumeAt; }
        private static readonly List<Routine> Running = [];

        // Runs to the first yield at once; later steps come from the host loop.
        public static object Start(IEnumerator routine)
        {
            var started = new Routine { Body = routine };
            Running.Add(started);
            Resume(started);
            return routine;
        }

        internal static void Step()
        {
            foreach (var routine in Running.ToList())
                if (Time.unscaledTime >= routine.ResumeAt) Resume(routine);
        }

        private static void Resume(Routine routine)
        {
            if (!routine.Body.MoveNext()) { Running.Remove(routine); return; }
            routine.ResumeAt = Time.unscaledTime
                + (routine.Body.Current is WaitForSecondsRealtime wait ? wait.waitTime : 0f);
        }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = [];
        internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            if (!Categories.TryGetValue(identifier, out var category))
                Categories[identifier] = category = new MelonPreferences_Category(identifier);
            return category;
        }

        // Writes every category as "[Category]" followed by "Entry = value" lines.
        public static void Save()
        {
            var lines = new List<string>();
            foreach (var category in Categories.Values)
            {
                lines.Add("[" + category.Identifier + "]");
                foreach (var entry in category.Entries)
                    lines.Add(entry.Identifier + " = " + Format(entry.BoxedValue));
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllLines(FilePath, lines);
        }

        internal static string Stored(string category, string entry)
        {
            if (!File.Exists(FilePath)) return null;
            string section = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                var equals = line.IndexOf('=');
                if (section != category || equals < 0 || line[..equals].Trim() != entry) continue;
                var value = line[(equals + 1)..].Trim();
                return value.Length >= 2 && value[0] == '"' && value[^1] == '"'
                    ? value[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\")
                    : value;
            }
            return null;
        }

        private static string Format(object value) => value switch
        {
            string text => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            bool flag => flag ? "true" : "false",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly string Identifier;
        internal readonly List<MelonPreferences_Entry> Entries = [];
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        // An entry already created is returned as it is; a new one takes its stored value, if any.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value,
            string display_name = null, string description = null)
        {
            if (Entries.FirstOrDefault(entry => entry.Identifier == identifier) is MelonPreferences_Entry<T> existing)
                return existing;
            var stored = MelonPreferences.Stored(Identifier, identifier);
            var created = new MelonPreferences_Entry<T>
            {
                Identifier = identifier,
                Value = stored == null ? default_value
                    : (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture),
            };
            Entries.Add(created);
            return created;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        internal abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal override object BoxedValue => Value;
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The loader puts it under the game folder; the host sets it.
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
