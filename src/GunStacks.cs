/*
 * Keeps a set of item IDs that count as guns or their ammo, seeded with known IDs and grown from
 * each ranged weapon's magazine. Restrict uses that set to veto stacking between two such items
 * unless both hold the same integer value. The Fire, Reload, SetValue and ChangeValue prefixes
 * call PrepareForAmmoChange. When the item is a gun stack of more than one, it moves all but one
 * into an empty slot before the value changes, or blocks the change if no slot is free. The shared
 * state is the ID caches, the _inSplit re-entrancy flag and a storage list rescanned at most once
 * a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;

namespace MoreEpicerStorage
{
    /// <summary>
    /// Keeps guns and their ammo items from stacking when their loaded amounts differ, and
    /// splits a shared stack off before a shot or reload changes it.
    /// </summary>
    public static class GunStacks
    {
        /// <summary>
        /// Case-insensitive, so "M1911" matches "m1911". Note and DiscoverWeapons add to it and
        /// ResetSession does not clear it, so IDs learned in one load are kept in later ones.
        /// </summary>
        private static readonly HashSet<string> Ids = new(StringComparer.OrdinalIgnoreCase)
        {
            "m1911", "goldenm1911", "revolver", "pumpshotgun", "shotgun",
            "m1911mag", "revolvercylinder", "shotgunshell",
        };
        /// <summary>
        /// Holds IDs already checked and found not to be guns or ammo, so IsGunOrAmmo can skip Note
        /// on repeat checks. It is not cleared either.
        /// </summary>
        private static readonly HashSet<string> NotGuns = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set only once weapons have actually been found. ResetSession leaves it alone, so later
        /// DiscoverWeapons calls return at once.
        /// </summary>
        private static bool _discovered;
        /// <summary>
        /// True while TrySplitRemainder builds the split-off copy, so the SetValue and ChangeValue
        /// prefixes fired by that work pass through instead of trying to split again.
        /// </summary>
        private static bool _inSplit;
        /// <summary>
        /// Limits the no-free-slot warning to one per session.
        /// </summary>
        private static bool _loggedFull;
        private static StorageEntity[] _storages = Array.Empty<StorageEntity>();
        /// <summary>
        /// Starting far in the past makes the first Storages call rescan, since unscaledTime minus
        /// -1000 is always at least 1 second.
        /// </summary>
        private static float _storagesAt = -1000f;

        /// <summary>Forget gun storages and the full-slot notice. Call once per load.</summary>
        public static void ResetSession()
        {
            // Storage objects from the old scene are dropped, and the next lookup rescans right
            // away.
            _storages = Array.Empty<StorageEntity>();
            _storagesAt = -1000f;
            _loggedFull = false;
        }

        /// <summary>
        /// Patches Fire and Reload on every ranged weapon type that declares them, so weapon
        /// classes added by a game update are covered too.
        /// </summary>
        public static void Register(HarmonyLib.Harmony harmony)
        {
            // Each prefix is resolved once and shared by every weapon type patched below.
            var fire = HarmonyLib.AccessTools.Method(typeof(GunStacks), nameof(FirePrefix));
            var reload = HarmonyLib.AccessTools.Method(typeof(GunStacks), nameof(ReloadPrefix));

            foreach (var type in WeaponTypes())
            {
                // Equippable_RangedWeapon itself passes this test, so the base Fire and Reload are
                // patched along with any overrides.
                if (type == null || !typeof(Equippable_RangedWeapon).IsAssignableFrom(type)) continue;
                // Each override is patched on its own declaring type, so a subclass that overrides
                // Fire still gets the prefix.
                PatchDeclared(harmony, type, "Fire", fire);
                PatchDeclared(harmony, type, "Reload", reload);
            }
        }

        private static IEnumerable<Type> WeaponTypes()
        {
            // If some types fail to load, the ones that did load are still used. Any other failure
            // falls back to the two known weapon types.
            try { return typeof(Equippable_RangedWeapon).Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException ex) { return ex.Types.Where(type => type != null); }
            catch { return new[] { typeof(Equippable_RangedWeapon), typeof(Equippable_Revolver) }; }
        }

        /// <summary>
        /// Once per session, finds every loaded ranged weapon and marks its magazine item as
        /// gun ammo, holding it at the special stack limit.
        /// </summary>
        public static void DiscoverWeapons()
        {
            if (_discovered) return;
            // FindObjectsOfTypeAll also returns inactive objects and assets, so weapons not placed
            // in the scene are found too.
            var weapons = Resources.FindObjectsOfTypeAll<Equippable_RangedWeapon>();
            // Returns before setting _discovered, so a call made before any weapon exists can be
            // retried later.
            if (weapons == null || weapons.Length == 0) return;
            _discovered = true;

            foreach (var weapon in weapons)
            {
                // Each weapon has its own try, so one weapon that throws does not stop the rest
                // from being marked.
                try
                {
                    var magazine = weapon?.Magazine;
                    if (magazine != null && !string.IsNullOrEmpty(magazine.ID))
                    {
                        Ids.Add(magazine.ID);
                        StackLimits.LockSpecial(magazine);
                    }
                }
                catch { }
            }
        }

        /// <summary>Remember which items are weapons or their ammo, so the check stays true after forms change.</summary>
        public static void Note(ItemDefinition def)
        {
            if (def == null) return;
            try
            {
                // Only definitions whose equippable is a ranged weapon count. Magazine items get
                // recorded through the weapon that uses them.
                var weapon = def.Equippable != null ? def.Equippable.TryCast<Equippable_RangedWeapon>() : null;
                if (weapon == null) return;

                // Both the weapon's own ID and its magazine's ID are added, and the magazine is
                // also held at the special limit.
                if (!string.IsNullOrEmpty(def.ID)) Ids.Add(def.ID);
                var magazine = weapon.Magazine;
                if (magazine != null && !string.IsNullOrEmpty(magazine.ID))
                {
                    Ids.Add(magazine.ID);
                    StackLimits.LockSpecial(magazine);
                }
            }
            catch (Exception ex) { MelonLogger.Warning("Could not classify " + def.ID + ": " + ex.Message); }
        }

        /// <summary>True for a gun or an item used as its magazine.</summary>
        public static bool IsGunOrAmmo(ItemDefinition def)
        {
            if (def == null || string.IsNullOrEmpty(def.ID)) return false;
            // Checks the known set, then the negative cache, and only then classifies. For
            // example, an unseen non-weapon ID gets one Note call, lands in NotGuns, and returns
            // false at the second check on every later call.
            if (Ids.Contains(def.ID)) return true;
            if (NotGuns.Contains(def.ID)) return false;
            Note(def);
            if (Ids.Contains(def.ID)) return true;
            NotGuns.Add(def.ID);
            return false;
        }

        /// <summary>Stop two gun items from stacking when their bullet amounts differ.</summary>
        public static void Restrict(Il2CppScheduleOne.Core.Items.Framework.BaseItemInstance left, Il2CppScheduleOne.Core.Items.Framework.BaseItemInstance right, ref bool result)
        {
            // This only narrows the result. A false from the game stays false, and the rule can
            // only turn a true into a false.
            if (!result || left == null || right == null) return;

            var a = left.TryCast<ItemInstance>();
            var b = right.TryCast<ItemInstance>();
            if (a == null || b == null) return;
            // It is enough for one side to be a gun or ammo for the rule to apply.
            if (!IsGunOrAmmo(a.Definition) && !IsGunOrAmmo(b.Definition)) return;

            var aa = a.TryCast<IntegerItemInstance>();
            var bb = b.TryCast<IntegerItemInstance>();
            // For example, two pistols holding 5 and 5 may stack, but 5 and 7 may not. If either
            // side is not an IntegerItemInstance, the pair never stacks.
            if (aa != null && bb != null && aa.Value == bb.Value) return;

            result = false;
        }

        /// <summary>
        /// Makes sure the selected gun item is on its own before its ammo changes,
        /// splitting a shared stack off into a free slot when needed.
        /// Returning false stops the change, so with no free slot the shot or reload is
        /// left undone rather than changing every item in the stack.
        /// </summary>
        public static bool PrepareForAmmoChange(IntegerItemInstance item)
        {
            // A quantity of 1 means the item is already alone. Returning true lets the original
            // method run unchanged, and this also covers a null item from GunItem.
            if (_inSplit || item == null || item.Quantity <= 1) return true;
            if (!IsInstanceSpecial(item)) return true;

            return TrySplitRemainder(item);
        }

        public static bool FirePrefix(Equippable_RangedWeapon __instance)
        {
            // Firing with an empty gun goes straight through without a split.
            if (__instance == null || __instance.Ammo <= 0) return true;
            return PrepareForAmmoChange(GunItem(__instance));
        }

        public static bool ReloadPrefix(Equippable_RangedWeapon __instance)
        {
            if (__instance == null) return true;
            return PrepareForAmmoChange(GunItem(__instance));
        }

        /// <summary>A false return skips SetValue.</summary>
        public static bool SetValuePrefix(IntegerItemInstance __instance, int value)
        {
            // Setting the value it already has changes nothing, so no split is needed.
            if (_inSplit || __instance == null || __instance.Value == value) return true;
            return PrepareForAmmoChange(__instance);
        }

        public static bool ChangeValuePrefix(IntegerItemInstance __instance, int change)
        {
            if (_inSplit || __instance == null || change == 0) return true;
            return PrepareForAmmoChange(__instance);
        }

        private static IntegerItemInstance GunItem(Equippable_RangedWeapon weapon)
        {
            // Uses weaponItem if it is set, and otherwise casts the equipped item instance.
            if (weapon.weaponItem != null) return weapon.weaponItem;
            return weapon.itemInstance != null ? weapon.itemInstance.TryCast<IntegerItemInstance>() : null;
        }

        private static bool IsInstanceSpecial(IntegerItemInstance item)
        {
            var instance = item.TryCast<ItemInstance>();
            return instance != null && IsGunOrAmmo(instance.Definition);
        }

        private static bool TrySplitRemainder(IntegerItemInstance item)
        {
            // If the item is in no known slot, the change goes ahead on the whole stack.
            if (!TryFindHome(item, out var slot, out var list, out var inPlayerInventory)) return true;

            // The first search is the container the item was found in. For a hotbar match the list
            // is null, so the search moves straight to the player-wide fallback.
            var target = FindEmpty(list, slot);
            // A stack found in a storage entity only ever splits within that storage, never into
            // the player's inventory.
            if (target == null && inPlayerInventory) target = FindEmptyInPlayerInventory(slot);
            if (target == null)
            {
                if (!_loggedFull)
                {
                    _loggedFull = true;
                    MelonLogger.Warning("No free slot for the rest of a gun stack, so the shot or reload was left unchanged.");
                }
                return false;
            }

            _inSplit = true;
            try
            {
                // The value is captured before the copy, so the split-off items keep the same
                // value the stack had.
                var remaining = item.Value;
                // For example, a stack of 3 holding 6 becomes a copy of 2 holding 6 in the free
                // slot, while the original slot keeps 1 item, which the shot or reload then
                // changes.
                var take = item.Quantity - 1;
                var rest = item.GetCopy(take);
                var restItem = rest != null ? rest.TryCast<IntegerItemInstance>() : null;
                // This SetValue goes through SetValuePrefix, which returns at once because
                // _inSplit is set.
                if (restItem != null && restItem.Value != remaining) restItem.SetValue(remaining);

                target.SetStoredItem(rest, false);
                slot.SetQuantity(1, true);
                // If updating the slot did not leave the instance itself at 1, it is set directly.
                if (item.Quantity != 1) item.SetQuantity(1);
                return true;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Could not split a gun stack: " + ex.Message);
                // A failed split blocks the change, so the whole stack is not altered together.
                return false;
            }
            finally { _inSplit = false; }
        }

        private static bool TryFindHome(IntegerItemInstance item, out ItemSlot slot, out Il2CppSystem.Collections.Generic.List<ItemSlot> list, out bool inPlayerInventory)
        {
            slot = null;
            list = null;
            inPlayerInventory = false;

            // Search order is player inventory slots, then the hotbar, then storage entities in
            // the scene.
            var player = PlayerSingleton<PlayerInventory>.Instance;
            if (player != null)
            {
                var inventory = player.GetAllInventorySlots();
                if (FindIn(inventory, item, out slot))
                {
                    list = inventory;
                    inPlayerInventory = true;
                    return true;
                }
                if (FindInHotbar(item, out slot))
                {
                    // A hotbar match leaves list null, which decides where TrySplitRemainder looks
                    // for room.
                    inPlayerInventory = true;
                    return true;
                }
            }

            var entities = Storages();
            if (entities.Length == 0) return false;
            foreach (var entity in entities)
            {
                if (entity != null && FindIn(entity.ItemSlots, item, out slot))
                {
                    list = entity.ItemSlots;
                    inPlayerInventory = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Looks for the item among the player's hotbar slots.</summary>
        private static bool FindInHotbar(IntegerItemInstance item, out ItemSlot slot)
        {
            slot = null;
            var hotbar = PlayerSingleton<PlayerInventory>.Instance?.hotbarSlots;
            if (hotbar == null) return false;
            for (var i = 0; i < hotbar.Count; i++)
            {
                ItemSlot candidate = hotbar[i];
                if (candidate?.ItemInstance != null && Same(candidate.ItemInstance, item))
                {
                    slot = candidate;
                    return true;
                }
            }
            return false;
        }

        private static bool FindIn(Il2CppSystem.Collections.Generic.List<ItemSlot> list, IntegerItemInstance item, out ItemSlot slot)
        {
            slot = null;
            if (list == null) return false;
            for (var i = 0; i < list.Count; i++)
            {
                var candidate = list[i];
                if (candidate?.ItemInstance != null && Same(candidate.ItemInstance, item))
                {
                    slot = candidate;
                    return true;
                }
            }
            return false;
        }

        private static ItemSlot FindEmpty(Il2CppSystem.Collections.Generic.List<ItemSlot> list, ItemSlot except)
        {
            if (list == null) return null;
            for (var i = 0; i < list.Count; i++)
            {
                var candidate = list[i];
                if (candidate == null || Same(candidate, except)) continue;
                if (candidate.ItemInstance != null) continue;
                return candidate;
            }
            return null;
        }

        /// <summary>Inventory first, then the hotbar, so room on either counts as room.</summary>
        private static ItemSlot FindEmptyInPlayerInventory(ItemSlot except)
        {
            var player = PlayerSingleton<PlayerInventory>.Instance;
            if (player == null) return null;
            return FindEmpty(player.GetAllInventorySlots(), except) ?? FindEmptyHotbar(except);
        }

        private static ItemSlot FindEmptyHotbar(ItemSlot except)
        {
            var hotbar = PlayerSingleton<PlayerInventory>.Instance?.hotbarSlots;
            if (hotbar == null) return null;
            for (var i = 0; i < hotbar.Count; i++)
            {
                ItemSlot candidate = hotbar[i];
                if (candidate == null || Same(candidate, except)) continue;
                if (candidate.ItemInstance != null) continue;
                return candidate;
            }
            return null;
        }

        /// <summary>The storage entities in the scene, searched again at most once a second.</summary>
        private static StorageEntity[] Storages()
        {
            // For example, calls at 10.2 s and 10.9 s after a scan at 10.0 s reuse the cached
            // array, and a call at 11.0 s rescans.
            if (Time.unscaledTime - _storagesAt < 1f) return _storages;
            _storagesAt = Time.unscaledTime;

            var found = UnityEngine.Object.FindObjectsOfType<StorageEntity>();
            _storages = found != null ? (StorageEntity[])found : Array.Empty<StorageEntity>();
            return _storages;
        }

        private static bool Same(Il2CppSystem.Object left, Il2CppSystem.Object right)
        {
            // Compares native pointers, so two managed wrappers around the same game object count
            // as the same item or slot.
            return left != null && right != null && left.Pointer == right.Pointer;
        }

        private static void PatchDeclared(HarmonyLib.Harmony harmony, Type type, string name, System.Reflection.MethodInfo patch)
        {
            var method = type.GetMethod(name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
            // Types that inherit Fire or Reload without declaring it are skipped, because their
            // calls already land on the patched declaring method.
            if (method == null) return;
            harmony.Patch(method, prefix: new HarmonyLib.HarmonyMethod(patch));
        }
    }

    /// <summary>Applies the gun stacking rule to the ItemInstance stacking check.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemInstance), "CanStackWith")]
    internal static class ItemStackPatch
    {
        /// <summary>
        /// As a postfix, it sees the game's own stacking answer and can only turn it off.
        /// </summary>
        private static void Postfix(ItemInstance __instance, ItemInstance other, ref bool __result)
        {
            GunStacks.Restrict(__instance, other, ref __result);
        }
    }

    /// <summary>Applies the gun stacking rule to the BaseItemInstance stacking check.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Core.Items.Framework.BaseItemInstance), "CanStackWith")]
    internal static class BaseItemStackPatch
    {
        private static void Postfix(Il2CppScheduleOne.Core.Items.Framework.BaseItemInstance __instance, Il2CppScheduleOne.Core.Items.Framework.BaseItemInstance other, ref bool __result)
        {
            GunStacks.Restrict(__instance, other, ref __result);
        }
    }

    /// <summary>Runs before an item value is set, so a shared gun stack is split first.</summary>
    [HarmonyLib.HarmonyPatch(typeof(IntegerItemInstance), "SetValue")]
    internal static class SetAmmoPatch
    {
        private static bool Prefix(IntegerItemInstance __instance, int value)
            => GunStacks.SetValuePrefix(__instance, value);
    }

    /// <summary>
    /// Runs before ChangeValue. A change of 0 passes through, and any other change splits a shared
    /// gun stack first.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(IntegerItemInstance), "ChangeValue")]
    internal static class ChangeAmmoPatch
    {
        private static bool Prefix(IntegerItemInstance __instance, int change)
            => GunStacks.ChangeValuePrefix(__instance, change);
    }
}
