/*
 * Waits for a save to load, then applies the storage changes in timed passes and resets every
 * module when the player leaves. OnUpdate looks for a LoadManager every half second until it finds
 * one, then watches IsGameLoaded each frame. The timer restarts on entering a game. At 2 s the
 * first pass runs, including stack limits, and at 12 s a second pass runs without stack limits.
 * After that, stage 3 stops further work until LeaveGame sets everything back to zero.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Persistence;

namespace MoreEpicerStorage
{
    /// <summary>
    /// Enlarges storage and stack limits once a save has loaded, and resets its state when
    /// the player leaves the game.
    /// </summary>
    public class MoreEpicerStorageMod : MelonMod
    {
        /// <summary>
        /// Goes from 0 to 1 after the first pass and to 3 after the second.
        /// </summary>
        private int _stage;
        private float _timer;
        private bool _wasInGame;
        private LoadManager _loadManager;

        public override void OnInitializeMelon()
        {
            StackLimitSettings.EnsureCategory();
            MelonLogger.Msg($"Storage slot cap is {StorageSlots.Cap}.");
            StorageSlots.Register(HarmonyInstance);
            GunStacks.Register(HarmonyInstance);
            CopLoadout.Register(HarmonyInstance);
            // Applies the attribute-based patches in this assembly, such as the stacking and
            // registry patches.
            HarmonyInstance.PatchAll(typeof(MoreEpicerStorageMod).Assembly);
            MelonLogger.Msg("More Epic-er Storage loaded.");
        }

        public override void OnUpdate()
        {
            if (_loadManager == null)
            {
                _timer += Time.unscaledDeltaTime;
                // Searching for the LoadManager at most every 0.5 s keeps the scene scan off most
                // frames.
                if (_timer < 0.5f) return;
                _timer = 0f;
                _loadManager = UnityEngine.Object.FindObjectOfType<LoadManager>();
                if (_loadManager == null) return;
            }

            if (!_loadManager.IsGameLoaded)
            {
                if (_wasInGame)
                {
                    LeaveGame();
                }
                else
                {
                    // Not in a game and never was, so the reference is dropped and the next search
                    // starts half a second later.
                    _loadManager = null;
                    _timer = 0f;
                }
                return;
            }

            if (!_wasInGame)
            {
                _wasInGame = true;
                // Restarting the timer makes the 2 s and 12 s delays count from the moment the
                // game loaded.
                _timer = 0f;
            }

            if (_stage >= 3) return;
            _timer += Time.unscaledDeltaTime;

            if (_stage == 0 && _timer >= 2f)
            {
                RunPass();
                _stage = 1;
            }
            else if (_stage == 1 && _timer >= 12f)
            {
                // Repeats most of RunPass later, except StackLimits.ApplyAll, so later-spawned
                // storages and stations also get the changes.
                CopLoadout.EnsureHook();
                StorageSlots.ExpandAll();
                StationCaps.ApplyAll();
                BuiltinCompartments.BindAll();
                BuiltinCompartments.LoadFromDisk();
                _stage = 3;
            }
        }

        public override void OnApplicationQuit()
        {
            // Compartment contents are written out when the application closes.
            BuiltinCompartments.WriteToDisk();
        }

        private void LeaveGame()
        {
            BuiltinCompartments.ResetSession();
            StorageSlots.ResetSession();
            StationCaps.ResetSession();
            GunStacks.ResetSession();
            CopLoadout.Reset();
            _stage = 0;
            _timer = 0f;
            _wasInGame = false;
            _loadManager = null;
        }

        private static void RunPass()
        {
            CopLoadout.EnsureHook();
            StackLimits.ApplyAll();
            StationCaps.ApplyAll();
            StorageSlots.ExpandAll();
            BuiltinCompartments.BindAll();
            BuiltinCompartments.LoadFromDisk();
        }
    }
}
