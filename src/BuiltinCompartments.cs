/*
 * Finds furniture in loaded scenes by name fragments and size, splits each piece into vertical
 * bands of renderer or collider boxes, and places an invisible clone of one chosen world storage
 * under each band. Each clone gets a GUID hashed from the furniture's scene-and-ancestor path. The
 * clone's own colliders are switched off; a fitted proxy box and the furniture's overlapping
 * colliders get interactables recorded in Claimed, which OpenFrom and HoverFallback's camera
 * sphere cast use to reach the storage. Contents are saved as JSON in the loaded game's folder:
 * WriteToDisk captures every live storage, and LoadFromDisk restores records only into storages
 * already in Live, so BindAll has to run before loading. ResetSession writes the file and then
 * clears all per-session tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Registry = Il2CppScheduleOne.Registry;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using MelonLoader;
using MelonLoader.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace MoreEpicerStorage;

// A map can already have storage furniture. Give that furniture our own
// storage by cloning an existing world storage, which supplies the menu,
// save, load and replication rules.
public static class BuiltinCompartments
{
    /// <summary>
    /// Name given to every clone, and with "Hit" appended to each hit proxy; the ordinal prefix
    /// checks throughout use it to keep the code from treating its own objects as furniture,
    /// templates or pieces.
    /// </summary>
    private const string ReservedName = "MoreEpicerStorage";
    /// <summary>
    /// Range written onto every claimed interactable by Claim; HoverFallback also raises a hovered
    /// target to at least this range.
    /// </summary>
    private const float HoverRange = 5f;

    // Furniture name fragments that mark a storage piece.
    private static readonly string[] Keys =
    [
        "cabinet", "closet", "fridge", "refrigerator", "wardrobe", "nightstand",
        "dresser", "bedside_drawer", "drawer", "locker", "counter"
    ];

    // Storages already created, keyed by their furniture path.
    private static readonly Dictionary<string, StorageEntity> Live =
        new(StringComparer.Ordinal);

    // Captured when the game saves; restored when our clone is first spawned.
    private static readonly Dictionary<string, CompartmentRecord> LastCaptured =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Record paths already applied by LoadFromDisk, so a second load in the same session does not
    /// overwrite a compartment's live contents again.
    /// </summary>
    private static readonly HashSet<string> Restored = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an interactable's instance id to the storage it opens; filled by Claim and read by
    /// OpenFrom and HoverFallback. A later Claim on the same interactable replaces the earlier
    /// storage, so the compartment bound last wins.
    /// </summary>
    private static readonly Dictionary<int, StorageEntity> Claimed = [];
    /// <summary>
    /// Instance ids of transforms BindAll has already examined. It persists until ResetSession, so
    /// repeated BindAll calls look only at new transforms, and a transform rejected once is not
    /// retried.
    /// </summary>
    private static readonly HashSet<int> Seen = [];
    /// <summary>
    /// Reused result buffer for the hover sphere cast; at most 24 hits are considered per cast.
    /// </summary>
    private static readonly RaycastHit[] HoverHits = new RaycastHit[24];
    /// <summary>
    /// Frame of the last hover cast, so the fallback casts at most once per frame however often it
    /// is called.
    /// </summary>
    private static int _hoverFrame = -1;
    /// <summary>
    /// Cached layer for hit proxies; -1 means not yet resolved.
    /// </summary>
    private static int _interactionLayer = -1;

    /// <summary>
    /// Save file path remembered from the last time a loaded game folder was found.
    /// </summary>
    private static string _savePath;
    /// <summary>
    /// Not cleared by ResetSession, so the missing-template warning appears at most once per
    /// process.
    /// </summary>
    private static bool _loggedMissingTemplate;
    /// <summary>
    /// Clone source chosen by FindTemplate, cached for the session.
    /// </summary>
    private static WorldStorageEntity _template;
    /// <summary>
    /// Property setters found through Harmony reflection on first use and then reused; if a lookup
    /// fails the setter stays null and SetHover skips it.
    /// </summary>
    private static MethodInfo _hoveredSetter;
    private static MethodInfo _validSetter;

    public static void ResetSession()
    {
        // Runs before the clears, while Live and the remembered save path still describe the
        // ending session; afterwards the next session rescans furniture and picks a new template.
        WriteToDisk();
        Live.Clear(); Restored.Clear(); LastCaptured.Clear(); Claimed.Clear(); Seen.Clear();
        _hoverFrame = -1;
        _template = null;
        _savePath = null;
        _interactionLayer = -1;
    }

    /// <summary>
    /// Scans every transform, inactive ones included, sorts candidates into single pieces and
    /// groups, then binds the bands of each. It can be called repeatedly: seen transforms and
    /// already live keys are skipped.
    /// </summary>
    public static void BindAll()
    {
        var found = UnityEngine.Object.FindObjectsOfType<Transform>(true);
        if (found == null) return;
        var singles = new List<Transform>();
        var groups = new List<Transform>();
        foreach (var source in found)
        {
            // Seen.Add returns false for ids already examined, so each transform is classified at
            // most once per session; objects outside a valid scene, such as assets, are skipped.
            if (source == null || !Seen.Add(source.GetInstanceID())) continue;
            if (!source.gameObject.scene.IsValid() || !IsContainerName(source.name))
                continue;
            // A piece of furniture with nested compartments is split by band;
            // a single piece receives one storage.
            if (IsGroup(source)) { groups.Add(source); continue; }
            // A door or collider piece climbs to its furniture root; null means no root passed the
            // naming, size and storage checks.
            var root = FitRoot(source);
            if (root == null) continue;
            // A root reached by climbing is marked seen, so another of its pieces does not queue
            // it again.
            if (root != source && !Seen.Add(root.GetInstanceID())) continue;
            // A root is queued once, whether it is the source itself or was reached by climbing.
            if (IsGroup(root)) groups.Add(root);
            else singles.Add(root);
        }

        int made = 0;
        foreach (var root in singles)
            made += BindSplit(root, KeyOf(root), Bands(root, false));
        foreach (var root in groups)
            made += BindSplit(root, KeyOf(root), Bands(root, true));
        // made counts only the storages created in this call.
        if (made > 0) MelonLogger.Msg($"Opened {made} built-in compartments as storage.");
    }

    /// <summary>
    /// Records for furniture not bound yet are only remembered, and TryBind never restores them, so
    /// contents come back only for compartments bound before this runs.
    /// </summary>
    public static void LoadFromDisk()
    {
        var path = CurrentSavePath();
        if (!File.Exists(path)) return;
        CompartmentFile file;
        // A missing file returns silently; unreadable JSON logs a warning and leaves every
        // compartment's contents unchanged.
        try { file = JsonConvert.DeserializeObject<CompartmentFile>(File.ReadAllText(path)); }
        catch (Exception ex) { MelonLogger.Warning("Could not read built-in storage: " + ex.Message); return; }
        if (file?.Compartments == null) return;
        foreach (var rec in file.Compartments) { if (rec == null || string.IsNullOrEmpty(rec.Path)) continue;
            // Every record is kept, even for unbound furniture, so WriteToDisk writes it back
            // unchanged instead of dropping it.
            LastCaptured[rec.Path] = rec;
            if (Restored.Contains(rec.Path)) continue;
            if (!Live.TryGetValue(rec.Path, out var live) || live == null) continue;
            Restore(live, rec); Restored.Add(rec.Path);
        }
    }

    /// <summary>
    /// Refreshes records from every live storage, then writes the union of live and previously
    /// loaded records as indented JSON.
    /// </summary>
    public static void WriteToDisk()
    {
        foreach (var pair in Live)
        {
            if (pair.Value == null) continue;
            // A live storage's record replaces the loaded one even when the storage is now empty,
            // so an emptied compartment saves with an empty slot list.
            LastCaptured[pair.Key] = Capture(pair.Key, pair.Value);
        }
        // With no records at all nothing is written, and an existing file is left as it is.
        if (LastCaptured.Count == 0) return;
        var file = new CompartmentFile();
        foreach (var rec in LastCaptured.Values) file.Compartments.Add(rec);
        // The directory is created first so a new save folder does not make the write fail; errors
        // are logged and swallowed.
        try { var path = CurrentSavePath(); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, JsonConvert.SerializeObject(file, Formatting.Indented)); }
        catch (Exception ex) { MelonLogger.Warning("Could not save built-in storage: " + ex.Message); }
    }

    // The uppermost band keeps the furniture's own title; lower bands become
    // drawers, so the compartments never overlap.
    private static int BindSplit(Transform root, string key, List<Bounds> bands)
    {
        // With no bands, for example when every box was filtered out, a non-group falls back to
        // its whole bounding box; a group with no leftover bands gets no storage.
        if (bands == null || bands.Count == 0)
        {
            if (IsGroup(root) || !TryGetBounds(root, out var whole)) return 0;
            bands = [whole];
        }

        // Highest band centre; bands whose centre lies within 0.05 of it count as upper.
        float top = float.MinValue;
        foreach (var band in bands) top = Mathf.Max(top, band.center.y);

        int made = 0;
        for (int index = 0; index < bands.Count; index++)
        {
            // One band keeps the plain furniture key; several get "#index" suffixes such as
            // ".../Dresser#0" and ".../Dresser#1", so each band has its own save record and GUID.
            // The index follows Cluster's output order.
            var bandKey = bands.Count == 1 ? key : key + "#" + index;
            // An existing live storage for this key is kept, so binding again adds only missing
            // bands.
            if (Live.TryGetValue(bandKey, out var live) && live != null) continue;
            bool upper = bands[index].center.y >= top - 0.05f;
            // Example: bands centred at y 1.2 and 0.4 give top 1.2; the first band takes its title
            // from the furniture name, for example "Fridge", and the second becomes "Drawer".
            var title = bands.Count == 1 || upper ? TitleFor(root.name) : "Drawer";
            if (TryBind(root, bandKey, bands[index], title))
                made++;
        }
        return made;
    }

    /// <summary>
    /// Clones the template under the furniture root, gives it a key-derived GUID and slot count,
    /// hides it, builds the hit proxy, links furniture colliders, spawns it and registers it in
    /// Live. On any exception it destroys the partial clone and returns false.
    /// </summary>
    private static bool TryBind(Transform root, string key, Bounds area, string title)
    {
        var template = FindTemplate();
        if (template == null)
        {
            if (!_loggedMissingTemplate)
            {
                _loggedMissingTemplate = true;
                MelonLogger.Warning("No world storage was found to clone, so built-in compartments were left cosmetic.");
            }
            return false;
        }

        // BindSplit always passes a title, so the slot count follows it: "Closet" or "Fridge" give
        // 16, while "Drawer" and "Cupboard" give 8.
        int slots = SlotsFor(title ?? root.name);
        // Rows come from ceiling division into four columns: 8 slots give 2 rows, 16 give 4, and
        // any count from 1 to 4 gives 1.
        int rows = Math.Max(1, (slots + 3) / 4);
        // The same key gives the same GUID every session, tying the clone's identity to its
        // furniture path.
        var guid = StableGuid(key);
        GameObject clone = null;

        try
        {
            // Consumed while the clone wakes up.
            StorageSlots.PendingCloneGuid = guid.ToString();
            StorageSlots.PendingCloneSlots = slots;

            // Parented at identity local position, rotation and scale, so the clone sits at the
            // furniture's pivot and moves with it.
            clone = UnityEngine.Object.Instantiate(template.gameObject, root);
            clone.name = ReservedName;
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one;
            StripStash(clone);

            // Any StorageEntity is accepted; the GUID setup below applies only when it is a
            // WorldStorageEntity.
            var storage = clone.GetComponent<WorldStorageEntity>() ?? clone.GetComponent<StorageEntity>();
            if (storage == null) { UnityEngine.Object.Destroy(clone); return false; }
            storage.gameObject.name = ReservedName;

            if (storage.TryCast<WorldStorageEntity>() is { } world)
            {
                // Both the baked and the runtime GUID take the key-derived value, replacing the
                // identity copied from the template.
                world.BakedGUID = guid.ToString();
                world.SetGUID(new Il2CppSystem.Guid(guid.ToString()));
            }

            StorageSlots.MarkExact(storage, slots, rows);
            // An empty title falls back to a name derived from the furniture name.
            storage.StorageEntityName = string.IsNullOrEmpty(title) ? TitleFor(root.name) : title;
            storage.StorageEntitySubtitle = "";
            storage.MaxAccessDistance = 4.0f;

            HideVisuals(clone);
            FitCollider(clone, root, storage, area);
            LinkColliders(root, storage, area);
            // Registration below does not depend on the spawn: on a client, or without a server
            // manager, the storage is still added to Live.
            TrySpawn(clone);
            // Reached only when every step above succeeded, so Live never holds a clone that
            // failed partway.
            Live[key] = storage;
            return true;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Could not bind " + root.name + ": " + ex.Message);
            if (clone != null) UnityEngine.Object.Destroy(clone);
            return false;
        }
        finally
        {
            // Cleared in every outcome, so a later instantiation does not pick up this clone's
            // pending GUID or slot count.
            StorageSlots.PendingCloneSlots = null;
            StorageSlots.PendingCloneGuid = null;
        }
    }

    // A compartment is only ordinary storage. Keep a cloned stash from
    // becoming a supplier stash or dead drop.
    private static void StripStash(GameObject clone)
    {
        // Each stash and dead drop is detached from its storage and supplier before its component
        // is destroyed; the storage component itself stays.
        foreach (var stash in clone.GetComponentsInChildren<SupplierStash>(true))
        {
            stash.Storage = null;
            stash.Supplier = null;
            UnityEngine.Object.Destroy(stash);
        }
        foreach (var drop in clone.GetComponentsInChildren<DeadDrop>(true))
        {
            drop.Storage = null;
            UnityEngine.Object.Destroy(drop);
        }
    }

    // The server spawns the clone in the furniture's scene so its inventory
    // replicates like other storage.
    private static void TrySpawn(GameObject clone)
    {
        // The network object may sit on the clone root or on any child, inactive ones included.
        var net = clone.GetComponent<Il2CppFishNet.Object.NetworkObject>()
                  ?? clone.GetComponentInChildren<Il2CppFishNet.Object.NetworkObject>(true);
        if (net == null || net.IsSpawned) return;

        // The scene id copied from the template is zeroed on every peer. Only a server with a
        // ServerManager then spawns the object, in the furniture's scene and with no owner
        // connection.
        net.SceneId = 0;
        if (!InstanceFinder.IsServer) return;
        var server = InstanceFinder.ServerManager;
        if (server == null) return;

        server.Spawn(net, null, clone.scene);
    }

    /// <summary>
    /// Picks the highest-scoring WorldStorageEntity and caches it for the session; a null result is
    /// not cached, so later binds search again.
    /// </summary>
    private static WorldStorageEntity FindTemplate()
    {
        if (_template != null) return _template;

        WorldStorageEntity best = null;
        int bestScore = int.MinValue;
        // FindObjectsOfTypeAll also returns inactive and non-scene objects such as prefabs, which
        // TemplateScore favours.
        var all = Resources.FindObjectsOfTypeAll<WorldStorageEntity>();
        if (all == null) return null;

        // Storages used by stashes and dead drops are never copied.
        var mark = new HashSet<int>();
        // Instance ids of storages referenced by any stash or dead drop; those candidates score
        // -1000.
        var stashes = Resources.FindObjectsOfTypeAll<SupplierStash>();
        if (stashes != null) foreach (var stash in stashes)
            if (stash != null && stash.Storage != null) mark.Add(stash.Storage.GetInstanceID());
        var drops = Resources.FindObjectsOfTypeAll<DeadDrop>();
        if (drops != null) foreach (var drop in drops)
            if (drop != null && drop.Storage != null) mark.Add(drop.Storage.GetInstanceID());

        foreach (var candidate in all)
        {
            // Only a strictly greater score replaces the choice, so ties keep the earlier
            // candidate. A reserved-name clone scores int.MinValue and can never be chosen; a
            // marked or stash-like storage wins only when nothing scores above -1000.
            int score = mark.Contains(candidate.GetInstanceID()) ? -1000 : TemplateScore(candidate);
            if (score > bestScore) { bestScore = score; best = candidate; }
        }

        _template = best;
        if (best != null) MelonLogger.Msg("Built-in compartments copy " + best.name + ".");
        return best;
    }

    /// <summary>
    /// Stash, dead-drop and supplier storage scores -1000. Otherwise the score is 20 for objects
    /// outside a valid scene, plus 10 for storage-like names, minus 25 for pallets. Example: a
    /// prefab "Closet" scores 30, while a scene object "StoragePallet" scores 10 - 25 = -15.
    /// </summary>
    private static int TemplateScore(WorldStorageEntity world)
    {
        if (world == null || world.gameObject == null) return int.MinValue;
        var name = world.gameObject.name;
        if (name.StartsWith(ReservedName, StringComparison.Ordinal)) return int.MinValue;
        if (Has(name, "stash") || Has(name, "deaddrop") || Has(name, "dead drop") ||
            Has(name, "s1api") || Has(name, "supplier")) return -1000;
        // GetComponentInParent includes the object itself, so a stash on the storage's own object
        // is caught here too.
        if (world.GetComponentInChildren<SupplierStash>(true) != null ||
            world.GetComponentInParent<SupplierStash>() != null) return -1000;
        if (world.GetComponentInChildren<DeadDrop>(true) != null ||
            world.GetComponentInParent<DeadDrop>() != null) return -1000;

        int score = world.gameObject.scene.IsValid() ? 0 : 20;
        if (Has(name, "closet") || Has(name, "storage") || Has(name, "fridge") ||
            Has(name, "cabinet") || Has(name, "drawer")) score += 10;
        if (Has(name, "pallet")) score -= 25;
        return score;
    }

    /// <summary>
    /// Only renderers, lights and audio sources are switched off; the storage and network
    /// components stay active.
    /// </summary>
    private static void HideVisuals(GameObject clone)
    {
        foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        foreach (var light in clone.GetComponentsInChildren<Light>(true))
            light.enabled = false;
        foreach (var audio in clone.GetComponentsInChildren<AudioSource>(true))
            audio.enabled = false;
    }

    // One invisible fitted collider owns the prompt for the storage.
    // The clone itself keeps no active colliders or interactables.
    private static void FitCollider(GameObject clone, Transform root,
        StorageEntity storage, Bounds bounds)
    {
        // Every cloned collider and cloned storage prompt is disabled, so only the proxy and the
        // linked furniture colliders lead to this storage.
        foreach (var collider in clone.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;
        foreach (var cloned in clone.GetComponentsInChildren<StorageEntityInteractable>(true))
            cloned.enabled = false;

        var proxy = new GameObject(ReservedName + "Hit");
        // The proxy goes on the interaction layer so the game's search mask and HoverFallback's
        // cast can reach it.
        proxy.layer = InteractionLayer();
        proxy.transform.SetParent(root, true);
        proxy.transform.position = bounds.center;
        // World rotation is reset because Bounds are aligned to the world axes, and an unrotated
        // box matches them.
        proxy.transform.rotation = Quaternion.identity;

        // Divide by the inherited scale so the collider has the desired
        // world-space footprint.
        var lossy = proxy.transform.lossyScale;
        var hit = proxy.AddComponent<BoxCollider>();
        hit.center = Vector3.zero;
        // Each axis is padded by 0.04 and divided by the inherited scale. Example: a band 1.0 wide
        // under a lossy x scale of 2 gives a local size of 0.52, which is 1.04 in world space.
        hit.size = new Vector3(
            LocalSize(bounds.size.x + 0.04f, lossy.x),
            LocalSize(bounds.size.y + 0.04f, lossy.y),
            LocalSize(bounds.size.z + 0.04f, lossy.z));
        // The proxy claims the storage and uses its own box as the display location.
        Arm(proxy.AddComponent<InteractableObject>(), storage, hit);
    }

    // Colliders of the furniture and its sibling pieces inside the area
    // also open this storage.
    private static void LinkColliders(Transform root, StorageEntity storage, Bounds area)
    {
        // Bounds is a struct, so the copy is expanded without changing area. Expand(0.12f) grows
        // each axis by 0.12 in total, 0.06 per face, to catch colliders that touch the band's
        // edge.
        var searchArea = area;
        searchArea.Expand(0.12f);
        // A whole counter keeps its existing prompts unless it is a drawer.
        bool claimExisting = !Has(root.name, "counter") || IsDrawerName(root.name);
        LinkOn(root, storage, claimExisting, searchArea);

        // Of the siblings, only door or collider pieces are linked, always with claiming enabled
        // and only where they overlap the area.
        if (root.parent == null) return;
        for (int index = 0; index < root.parent.childCount; index++)
        {
            var sibling = root.parent.GetChild(index);
            if (sibling == root || sibling.name.StartsWith(ReservedName, StringComparison.Ordinal)
                || !IsPiece(sibling.name)) continue;
            LinkOn(sibling, storage, true, searchArea);
        }
    }

    /// <summary>
    /// For each collider under node that overlaps the area, a collider without an interactable gets
    /// a new one armed to this storage. An existing non-storage interactable is taken over when
    /// claimExisting is set or its object has a drawer-like name.
    /// </summary>
    private static void LinkOn(Transform node, StorageEntity storage,
        bool claimExisting, Bounds area)
    {
        var colliders = node.GetComponentsInChildren<Collider>(true);
        if (colliders == null) return;

        foreach (var collider in colliders)
        {
            if (collider == null || collider.gameObject.name.StartsWith(ReservedName,
                StringComparison.Ordinal)) continue;
            if (IsRejectedProp(collider.gameObject.name)) continue;
            // Collider.bounds is in world space, the same space as area.
            if (!area.Intersects(collider.bounds)) continue;
            var gameObject = collider.gameObject;
            var interactable = gameObject.GetComponent<InteractableObject>();
            if (interactable != null)
            {
                // Native storage prompts stay as they are.
                if (interactable.TryCast<StorageEntityInteractable>() != null) continue;
                // When it is not claimed, the existing prompt keeps its own behaviour and no
                // interactable is added to that collider.
                if (claimExisting || IsDrawerName(gameObject.name)) Claim(interactable, storage);
                continue;
            }

            try
            {
                // A failure on one collider is logged, and the loop continues with the rest.
                Arm(gameObject.AddComponent<InteractableObject>(), storage, collider);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Could not make " + gameObject.name + " open: " + ex.Message);
            }
        }
    }

    // When nothing is hovered, cast from the camera and hover the nearest
    // claimed object, unless a solid collider lies in front of it.
    internal static void HoverFallback(InteractionManager manager)
    {
        // Runs only when the game found no hover target and at least one claimed interactable
        // exists.
        if (manager == null || manager.HoveredInteractableObject != null || Claimed.Count == 0) return;

        int frame = Time.frameCount;
        if (frame == _hoverFrame) return;
        _hoverFrame = frame;

        // Prefers the player camera, then Camera.main; without either there is no cast.
        var cameraTransform = PlayerSingleton<PlayerCamera>.InstanceExists
            && PlayerSingleton<PlayerCamera>.Instance != null
            && PlayerSingleton<PlayerCamera>.Instance.Camera != null
                ? PlayerSingleton<PlayerCamera>.Instance.Camera.transform
                : Camera.main != null ? Camera.main.transform : null;
        if (cameraTransform == null) return;

        // Use the game's search mask when it is set.
        int mask = -5;
        // The default -5 has every bit set except bit 2, so it covers all layers but Unity's
        // Ignore Raycast layer; a configured non-zero mask replaces it.
        if (Singleton<InteractionManager>.InstanceExists
            && Singleton<InteractionManager>.Instance != null
            && Singleton<InteractionManager>.Instance.Interaction_SearchMask.value is var configured
            && configured != 0)
            mask = configured;

        int ourLayer = InteractionLayer();
        // The proxy layer is added so proxies are hit even when the configured mask omits it;
        // layer 0 is never added here.
        if (ourLayer > 0) mask |= 1 << ourLayer;

        // A sphere of radius 0.08 is cast 4.5 units with triggers included, so trigger-only
        // interactables are found.
        int count = Physics.SphereCastNonAlloc(cameraTransform.position, 0.08f,
            cameraTransform.forward, HoverHits, 4.5f, mask, QueryTriggerInteraction.Collide);
        if (count <= 0) return;
        if (count > HoverHits.Length) count = HoverHits.Length;

        // Blockers are non-trigger hits that are not claimed.
        float nearestBlocker = float.MaxValue;
        int hitIndex = -1;
        float nearestTarget = float.MaxValue;
        // Non-alloc cast results are not sorted by distance, so the loop tracks the nearest target
        // and the nearest blocker itself.
        for (int index = 0; index < count; index++)
        {
            var hit = HoverHits[index];
            // Colliders anywhere in a Player hierarchy are ignored.
            if (hit.collider == null ||
                hit.collider.GetComponentInParent<Player>() != null) continue;
            var direct = hit.collider.GetComponent<InteractableObject>()
                         ?? hit.collider.GetComponentInParent<InteractableObject>();
            // Claimed hits are candidates whether or not they are triggers, and they never block.
            if (direct != null && Claimed.ContainsKey(direct.GetInstanceID()))
            {
                if (hit.distance < nearestTarget) { hitIndex = index; nearestTarget = hit.distance; }
                continue;
            }
            if (hit.collider.isTrigger) continue;
            // Solid hits closer than 0.45 never block. Example: a target at 2.0 behind a wall at
            // 1.5 is rejected, but with only a wall at 0.3 it is hovered.
            if (hit.distance >= 0.45f && hit.distance < nearestBlocker) nearestBlocker = hit.distance;
        }

        // Equal distances still hover the target.
        if (hitIndex < 0 || nearestTarget > nearestBlocker) return;
        var target = HoverHits[hitIndex].collider.GetComponent<InteractableObject>()
                     ?? HoverHits[hitIndex].collider.GetComponentInParent<InteractableObject>();
        if (target == null) return;
        try
        {
            target.SetMessage("Open");
            target.SetInteractableState(InteractableObject.EInteractableState.Default);
            // The range is raised to at least HoverRange and never lowered.
            target.MaxInteractionRange = Mathf.Max(target.MaxInteractionRange, HoverRange);
            SetHover(manager, target);
            target.Hovered();
            target.ShowMessage();
        }
        catch (Exception ex) { MelonLogger.Warning("Could not show Open: " + ex.Message); }
    }

    /// <summary>
    /// Writes both InteractionManager hover properties through reflection with the same object; ??=
    /// retries the lookup on every call while a setter is still null.
    /// </summary>
    private static void SetHover(InteractionManager manager, InteractableObject interactable)
    {
        _hoveredSetter ??= AccessTools.PropertySetter(typeof(InteractionManager), "HoveredInteractableObject");
        _validSetter ??= AccessTools.PropertySetter(typeof(InteractionManager), "HoveredValidInteractableObject");
        _hoveredSetter?.Invoke(manager, [interactable]);
        _validSetter?.Invoke(manager, [interactable]);
    }

    /// <summary>
    /// Uses the layer of a native storage prompt unless that layer is 2, else the lowest layer in
    /// the game's search mask, else 0. Only the first two results are cached; the 0 fallback and
    /// any failure are retried on the next call.
    /// </summary>
    private static int InteractionLayer()
    {
        if (_interactionLayer >= 0) return _interactionLayer;
        try
        {
            // Use the layer of native storage prompts when one exists.
            var native = UnityEngine.Object.FindObjectOfType<StorageEntityInteractable>();
            if (native != null && native.gameObject.layer != 2)
            {
                _interactionLayer = native.gameObject.layer;
                return _interactionLayer;
            }

            // Otherwise take the lowest layer of the game's search mask.
            if (Singleton<InteractionManager>.InstanceExists
                && Singleton<InteractionManager>.Instance != null)
            {
                int mask = Singleton<InteractionManager>.Instance.Interaction_SearchMask.value;
                // Finds the lowest set bit: bit starts at 0 when bit 0 is set, otherwise the loop
                // stops at the first set bit. Example: mask 0b11000 gives layer 3, and mask 0
                // leaves bit at -1.
                int bit = (mask & 1) != 0 ? 0 : -1;
                for (int layer = 0; bit < 0 && layer < 32; layer++)
                    if ((mask & (1 << layer)) != 0) bit = layer;
                if (bit >= 0) { _interactionLayer = bit; return _interactionLayer; }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Also makes the given collider the display location, with the interactable's own transform as
    /// the display point.
    /// </summary>
    private static void Arm(InteractableObject interactable, StorageEntity storage, Collider collider)
    {
        Claim(interactable, storage);
        interactable.displayLocationCollider = collider;
        interactable.displayLocationPoint = interactable.transform;
    }

    // Serialization is deliberately outside the game's item schema.

    private static void Restore(StorageEntity storage, CompartmentRecord record)
    {
        // Clears every slot, then places saved items in order into the first empty slots, so slot
        // positions are not kept. Example: records [A x5, unknown id, C x2] put A in slot 0 and C
        // in slot 1; the unknown id uses no slot. Records beyond the last free slot are dropped.
        var slots = storage.ItemSlots;
        if (slots == null) return;
        for (int index = 0; index < slots.Count; index++)
            if (slots[index] != null) slots[index].ClearStoredInstance(false);
        // A record with null Slots leaves the storage empty.
        if (record.Slots == null) return;

        int next = 0;
        foreach (var slot in record.Slots)
        {
            while (next < slots.Count && slots[next] != null && slots[next].ItemInstance != null) next++;
            if (next >= slots.Count || slot == null || string.IsNullOrEmpty(slot.Id)
                || slot.Quantity <= 0) continue;
            // Items are looked up by their saved ID in the game's registry; an unknown ID is
            // skipped.
            var definition = Registry.GetItem(slot.Id);
            if (definition == null) continue;
            var instance = definition.GetDefaultInstance(slot.Quantity);
            if (instance == null) continue;
            // Re-apply the saved count and any serialized state before inserting.
            if (instance.Quantity != slot.Quantity) instance.SetQuantity(slot.Quantity);
            if (instance.TryCast<IntegerItemInstance>() is { } tracked && slot.Value.HasValue)
                tracked.SetValue(slot.Value.Value);
            // Quality is saved as its enum name and parsed case-insensitively; a missing or
            // unknown name leaves the default instance's quality.
            if (instance.TryCast<QualityItemInstance>() is { } quality
                && Enum.TryParse<EQuality>(slot.Quality, true, out var parsedQuality))
                quality.Quality = parsedQuality;
            if (instance.TryCast<ProductItemInstance>() is { } packaged && !string.IsNullOrEmpty(slot.Packaging))
                packaged.PackagingID = slot.Packaging;
            slots[next].SetStoredItem(instance, false);
            next++;
        }
    }

    // Serialize this compartment's own slots under its furniture key.
    private static CompartmentRecord Capture(string key, StorageEntity storage)
    {
        // Returns one record per storage even when it is empty. Empty slots and non-positive
        // quantities are skipped and no slot index is stored, which is why Restore packs items
        // from the first slot.
        var record = new CompartmentRecord { Path = key };
        var slots = storage.ItemSlots;
        if (slots == null) return record;
        for (int index = 0; index < slots.Count; index++)
        {
            var instance = slots[index]?.ItemInstance;
            if (instance?.Definition == null || string.IsNullOrEmpty(instance.Definition.ID)
                || instance.Quantity <= 0) continue;
            var slot = new SlotRecord { Id = instance.Definition.ID, Quantity = instance.Quantity };
            // The integer value, quality name and packaging ID are stored only for instances of
            // those types.
            if (instance.TryCast<IntegerItemInstance>() is { } tracked) slot.Value = tracked.Value;
            if (instance.TryCast<QualityItemInstance>() is { } quality) slot.Quality = quality.Quality.ToString();
            if (instance.TryCast<ProductItemInstance>() is { } packaged) slot.Packaging = packaged.PackagingID;
            record.Slots.Add(slot);
        }
        return record;
    }

    // The currently loaded game's folder, with one remembered fallback.
    private static string CurrentSavePath()
    {
        // A loaded game folder wins and is remembered. Without a LoadManager the last remembered
        // path is reused; with none, the file sits in MelonLoader's UserData folder and is shared
        // across saves.
        var loader = UnityEngine.Object.FindObjectOfType<LoadManager>();
        if (loader != null && !string.IsNullOrEmpty(loader.LoadedGameFolderPath))
            _savePath = Path.Combine(loader.LoadedGameFolderPath, "MoreEpicerStorage.json");
        if (!string.IsNullOrEmpty(_savePath)) return _savePath;
        return Path.Combine(MelonEnvironment.UserDataDirectory, "MoreEpicerStorage.json");
    }

    private static bool IsContainerName(string raw)
    {
        // Checks run in order, and each exclusion beats every key match. "Kitchen_Counter" matches
        // "counter"; "CashCounter" and "Storage_Cabinet" are rejected; "DisplayCabinet" passes the
        // display check and matches "cabinet"; "Cabinet_col_01" is rejected by "col_".
        if (string.IsNullOrEmpty(raw)) return false;
        if (raw.StartsWith(ReservedName, StringComparison.Ordinal)) return false;
        if (Has(raw, "cashcounter") || Has(raw, "counteroffer")) return false;
        // Icons, LODs, collider pieces and textures are not furniture.
        if (Has(raw, "icon") || Has(raw, "lod") || Has(raw, "col_")
            || Has(raw, "albedo") || Has(raw, "normal")) return false;
        // Existing storage, racks and safes keep their own slots.
        if (Has(raw, "storage") || Has(raw, "rack") || Has(raw, "safe")) return false;
        if (Has(raw, "display") && !Has(raw, "cabinet")) return false;
        // This check catches names that contain a key by accident: "encounter" and "counterweight"
        // contain "counter", and "hairdresser" contains "dresser".
        if (IsRejectedProp(raw)) return false;
        foreach (var key in Keys)
        {
            if (MatchesKey(raw, key)) return true;
        }
        return false;
    }

    // Street props and other objects that must never become storage.
    private static bool IsRejectedProp(string raw)
    {
        return Has(raw, "blocker") || Has(raw, "barricade") || Has(raw, "traffic")
            || Has(raw, "cone") || Has(raw, "hazard") || Has(raw, "hydrant")
            || Has(raw, "dumpster") || Has(raw, "bollard") || Has(raw, "speedbump")
            || Has(raw, "streetlight") || Has(raw, "fence") || Has(raw, "signpost")
            || Has(raw, "encounter") || Has(raw, "counterweight")
            || Has(raw, "hairdresser");
    }

    // "locker" directly after a "b" (as in "blocker") is not a match.
    private static bool MatchesKey(string raw, string key)
    {
        // Scans every occurrence, not just the first. Example: "BlockerLocker" skips "locker" at
        // index 1 after 'B' and accepts the one at index 7 after 'r'.
        int index = 0;
        while ((index = raw.IndexOf(key, index, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            if (key.Equals("locker", StringComparison.OrdinalIgnoreCase) && index > 0
                && (raw[index - 1] == 'b' || raw[index - 1] == 'B'))
                index += key.Length;
            else return true;
        }
        return false;
    }

    private static bool Has(string text, string value)
    {
        // Case-insensitive substring test used by every name check.
        return text.Contains(value, StringComparison.OrdinalIgnoreCase);
    }

    // Climb from a door or collider piece to the furniture root it belongs to.
    private static Transform FitRoot(Transform transform)
    {
        // A transform inside an existing storage is never used. Climbing continues only while the
        // current node is a door or collider piece and its parent is a fitting, non-group
        // container name. The final root must be a non-group container name with no StorageEntity
        // on itself.
        if (transform == null || OwnedByStorage(transform)) return null;

        var root = transform;
        while (root.parent != null && IsPiece(root.name) && IsContainerName(root.parent.name)
               && Fits(root.parent) && !IsGroup(root.parent)) root = root.parent;
        // A piece that could not climb, or whose climb ended on another piece, has no furniture
        // root.
        if (IsPiece(transform.name) && (root == transform || IsPiece(root.name))) return null;

        if (!IsGroup(root) && root.GetComponent<StorageEntity>() == null
            && IsContainerName(root.name)
            && Fits(root)) return root;
        return null;
    }

    private static bool IsPiece(string name)
    {
        // Door and collider parts, matched by "door", "col_" or "_col".
        return Has(name, "door") || Has(name, "col_") || Has(name, "_col");
    }

    // A root whose descendants (up to a bounded depth) are themselves
    // compartments, rather than a leaf cupboard.
    private static bool IsGroup(Transform root)
    {
        return root != null && HasNested(root, 0);
    }

    /// <summary>
    /// Skips reserved and piece children together with their subtrees. Depth 0 checks direct
    /// children, and the limit stops the search five levels below the root.
    /// </summary>
    private static bool HasNested(Transform root, int depth)
    {
        if (depth > 4) return false;
        for (int index = 0; index < root.childCount; index++)
        {
            var child = root.GetChild(index);
            if (child.name.StartsWith(ReservedName, StringComparison.Ordinal)
                || IsPiece(child.name))
                continue; // our own clones and door/collider pieces are not compartments
            // Any container-named descendant makes the root a group.
            if (IsContainerName(child.name) || HasNested(child, depth + 1)) return true;
        }
        return false;
    }

    // Boxes of the furniture from its renderers, or from its colliders when
    // no renderer is usable, merged into bands.
    private static List<Bounds> Bands(Transform root, bool leftoversOnly)
    {
        var boxes = new List<Bounds>();
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!UsefulRenderer(renderer)) continue;
            // For groups, renderers under a nested container or overlapping one belong to that
            // compartment and are left out.
            if (leftoversOnly && UnderNested(renderer.transform, root)) continue;
            if (leftoversOnly && OverlapsNested(renderer.bounds, root)) continue;
            boxes.Add(renderer.bounds);
        }

        // Colliders are used only when no renderer box survived.
        if (boxes.Count == 0) foreach (var collider in root.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || collider.gameObject.name.StartsWith(ReservedName,
                StringComparison.Ordinal)) continue;
            // Collider pieces are skipped unless they have drawer-like names, so drawer colliders
            // can still form bands.
            if (IsPiece(collider.gameObject.name) && !IsDrawerName(collider.gameObject.name)) continue;
            if (leftoversOnly && (UnderNested(collider.transform, root)
                || OverlapsNested(collider.bounds, root))) continue;
            // Reject thin or tiny colliders.
            var size = collider.bounds.size;
            if (size.y < 0.08f || size.magnitude < 0.12f) continue;
            boxes.Add(collider.bounds);
        }
        return Cluster(boxes);
    }

    // Skip particle, line and trail renderers and tiny or flat meshes.
    private static bool UsefulRenderer(Renderer renderer)
    {
        if (renderer == null || renderer.gameObject.name.StartsWith(ReservedName,
            StringComparison.Ordinal)) return false;
        // Matched on the runtime type name, so ParticleSystemRenderer, LineRenderer and
        // TrailRenderer are all excluded.
        var type = renderer.GetType().Name;
        if (type.Contains("Particle") || type.Contains("Line") || type.Contains("Trail"))
            return false;
        var size = renderer.bounds.size;
        if (size.magnitude < 0.05f) return false;          // wire/marker
        // Example: a box 1.2 wide and 0.03 tall is dropped, while one 1.2 wide and 0.06 tall is
        // kept.
        if (size.y < 0.05f && size.x > 0.35f) return false; // thin rail
        return true;
    }

    private static bool UnderNested(Transform transform, Transform root)
    {
        // The transform itself and root are excluded; any container-named, non-piece node between
        // them means the object belongs to a nested compartment.
        for (var cursor = transform; cursor != null && cursor != root; cursor = cursor.parent)
        {
            if (cursor != transform && IsContainerName(cursor.name) && !IsPiece(cursor.name))
                return true;
        }
        return false;
    }

    private static bool OverlapsNested(Bounds bounds, Transform root)
    {
        // Non-container children are searched recursively with no depth limit; a container child
        // counts when its full bounds intersect the box.
        for (int index = 0; index < root.childCount; index++)
        {
            var child = root.GetChild(index);
            if (child.name.StartsWith(ReservedName, StringComparison.Ordinal)
                || IsPiece(child.name)) continue;
            if (!IsContainerName(child.name))
            {
                if (OverlapsNested(bounds, child)) return true;
                continue;
            }
            if (TryGetBounds(child, out var nested) && nested.Intersects(bounds)) return true;
        }
        return false;
    }

    private static List<Bounds> Cluster(List<Bounds> boxes)
    {
        var merged = new List<Bounds>();
        if (boxes == null) return merged;
        foreach (var box in boxes) merged.Add(box);

        // Repeatedly merges the first pair found to be one unit and restarts the scan, until a
        // full pass merges nothing; merges can chain, so A and C may join through B.
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int a = 0; a < merged.Count && !changed; a++)
            for (int b = a + 1; b < merged.Count; b++)
            {
                if (!SameUnit(merged[a], merged[b])) continue;
                var box = merged[a];
                box.Encapsulate(merged[b]);
                merged[a] = box;
                merged.RemoveAt(b);
                changed = true;
                break;
            }
        }

        // After merging, bands shorter than 0.08, taller than 2.5, or wider or deeper than 4 are
        // dropped.
        merged.RemoveAll(box => box.size.y < 0.08f || box.size.y > 2.5f
                                || box.size.x > 4.0f || box.size.z > 4.0f);
        return merged;
    }

    // Boxes belong to the same unit when they overlap vertically and lie
    // close together horizontally.
    private static bool SameUnit(Bounds a, Bounds b)
    {
        // Each value is the gap between the two intervals on that axis, negative when they
        // overlap. Example: y ranges 0–0.8 and 0.82–1.6 leave a 0.02 gap and touch; x ranges 0–1
        // and 1.2–2 leave 0.2, under 0.25. Separate bands need a vertical gap over 0.08 or a
        // horizontal gap of at least 0.25.
        float vertical = Mathf.Max(a.min.y, b.min.y) - Mathf.Min(a.max.y, b.max.y);
        if (vertical > 0.08f) return false;
        float side = Mathf.Max(a.min.x, b.min.x) - Mathf.Min(a.max.x, b.max.x);
        float depth = Mathf.Max(a.min.z, b.min.z) - Mathf.Min(a.max.z, b.max.z);
        return side < 0.25f && depth < 0.25f;
    }

    // A piece inside an existing storage would nest two storages.
    private static bool OwnedByStorage(Transform transform)
    {
        // Starts at the parent, so storage on the transform itself is left to other checks.
        for (var cursor = transform.parent; cursor != null; cursor = cursor.parent)
            if (cursor.GetComponent<StorageEntity>() != null) return true;
        return false;
    }

    // Furniture with its own native storage stays owned by it.
    private static bool HasStorage(Transform root)
    {
        // GetComponentInParent includes the root itself. Below it, only the first StorageEntity
        // found is checked, and it counts unless it is one of the reserved clones.
        if (root.GetComponentInParent<StorageEntity>() != null) return true;
        var storage = root.GetComponentInChildren<StorageEntity>(true);
        return storage != null && !storage.gameObject.name.StartsWith(ReservedName,
            StringComparison.Ordinal);
    }

    // Exclude oversized objects and furniture that already has storage; drawers
    // and lockers may be thinner than other cabinets.
    private static bool Fits(Transform root)
    {
        // Uses the whole renderer or collider bounds. Example: 0.5×0.8×0.4 has volume 0.16 and
        // passes. A 0.3×0.05×0.2 drawer has volume 0.003, which fails the general 0.004 limit but
        // passes the drawer limit of 0.0002, with magnitude about 0.36.
        if (!TryGetBounds(root, out var bounds)) return false;
        var size = bounds.size;

        // Anything over 6 wide or deep, or 4 tall, is rejected before the storage lookup.
        if (size.x > 6f || size.y > 4f || size.z > 6f) return false;

        if (HasStorage(root)) return false;
        if (IsDrawerName(root.name) || Has(root.name, "locker"))
            return size.x * size.y * size.z >= 0.0002f && size.magnitude >= 0.12f;
        return size.x * size.y * size.z >= 0.004f && size.magnitude >= 0.25f;
    }

    private static bool IsDrawerName(string name)
    {
        return Has(name, "drawer") || Has(name, "nightstand") || Has(name, "dresser");
    }

    /// <summary>
    /// The mapping is recorded before the setup, so it stays even if setting the prompt fields
    /// throws.
    /// </summary>
    private static void Claim(InteractableObject interactable, StorageEntity storage)
    {
        Claimed[interactable.GetInstanceID()] = storage;
        try
        {
            interactable.message = "Open";
            interactable.MaxInteractionRange = HoverRange;
            // With the angle limit off, the prompt works from any side.
            interactable.LimitInteractionAngle = false;
            interactable.interactionState = InteractableObject.EInteractableState.Default;
            interactable.SetMessage("Open");
        }
        catch (Exception ex) { MelonLogger.Warning("Could not use " + interactable.name + ": " + ex.Message); }
    }

    /// <summary>
    /// Opens the game's storage menu for a claimed interactable's storage and does nothing when it
    /// is unclaimed or already open. The title falls back to "Cupboard", and after opening the
    /// labels are repainted with the title and an empty subtitle.
    /// </summary>
    internal static void OpenFrom(InteractableObject interactable)
    {
        if (interactable == null || !Claimed.TryGetValue(interactable.GetInstanceID(), out var storage)
            || storage == null || storage.IsOpened) return;
        try
        {
            var menu = Singleton<StorageMenu>.Instance;
            var owner = storage.TryCast<IItemSlotOwner>();
            if (menu == null || owner == null) return;
            var title = string.IsNullOrEmpty(storage.StorageEntityName) ? "Cupboard" : storage.StorageEntityName;
            storage.StorageEntitySubtitle = "";
            menu.Open(title, "", owner, null);
            PaintMenu(Label(menu, "TitleLabel"), Label(menu, "SubtitleLabel"), title);
        }
        catch (Exception ex) { MelonLogger.Warning("Could not open " + interactable.name + ": " + ex.Message); }
    }

    /// <summary>
    /// Repaints the labels only for storages whose object name carries the reserved prefix; other
    /// menus are untouched, and any exception is swallowed.
    /// </summary>
    internal static void PaintIfOurs(StorageMenu menu)
    {
        try
        {
            if (menu == null) return;
            var storage = menu.OpenedStorageEntity;
            if (storage == null || storage.gameObject == null ||
                !storage.gameObject.name.StartsWith(ReservedName,
                    StringComparison.Ordinal)) return;
            PaintMenu(Label(menu, "TitleLabel"), Label(menu, "SubtitleLabel"),
                string.IsNullOrEmpty(storage.StorageEntityName) ? "Cupboard" : storage.StorageEntityName);
        }
        catch { }
    }

    /// <summary>
    /// Reads a public property by name through reflection; returns null when the menu or the
    /// property is absent.
    /// </summary>
    private static object Label(StorageMenu menu, string propertyName)
    {
        return menu?.GetType().GetProperty(propertyName)?.GetValue(menu);
    }

    private static void PaintMenu(object titleLabel, object subtitleLabel, string title)
    {
        SetText(titleLabel, title);
        SetText(subtitleLabel, "");
    }

    private static void SetText(object label, string text)
    {
        if (label == null) return;
        // Any label type with a public instance "text" property works; otherwise nothing changes.
        var property = label.GetType().GetProperty("text",
            BindingFlags.Instance | BindingFlags.Public);
        property?.SetValue(label, text);
    }

    /// <summary>
    /// Unions the world bounds of every renderer, unfiltered apart from reserved clones; colliders
    /// are used only when no renderer exists. Returns false with default bounds when neither is
    /// found.
    /// </summary>
    private static bool TryGetBounds(Transform root, out Bounds bounds)
    {
        bounds = default;
        bool found = false;

        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer.gameObject.name.StartsWith(ReservedName,
                StringComparison.Ordinal)) continue;
            if (!found) { bounds = renderer.bounds; found = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        if (found) return true;

        foreach (var collider in root.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || collider.gameObject.name.StartsWith(ReservedName,
                StringComparison.Ordinal)) continue;
            if (!found) { bounds = collider.bounds; found = true; }
            else bounds.Encapsulate(collider.bounds);
        }
        return found;
    }

    private static int SlotsFor(string name)
    {
        // Example: "Closet" gives 16 and "Drawer" gives 8.
        var text = name.ToLowerInvariant();
        if (text.Contains("closet") || text.Contains("wardrobe") || text.Contains("fridge")
            || text.Contains("refrigerator")) return 16;
        return 8;
    }

    private static string TitleFor(string name)
    {
        // Case-insensitive, and the first match wins: "Fridge_Closet" becomes "Fridge".
        var text = name.ToLowerInvariant();
        if (text.Contains("fridge") || text.Contains("refrigerator")) return "Fridge";
        if (text.Contains("closet") || text.Contains("wardrobe")) return "Closet";
        if (text.Contains("drawer") || text.Contains("nightstand") || text.Contains("dresser")) return "Drawer";
        return "Cupboard";
    }

    // Scene plus all ancestor names identifies one piece of furniture.
    private static string KeyOf(Transform transform)
    {
        // Example: a cabinet at Map/Kitchen/Cabinet in scene Main gives
        // "Main/Map/Kitchen/Cabinet". Keys depend only on names, so objects with identical scene
        // and ancestor names share one key, and BindSplit binds only the first.
        var parts = new List<string>();
        parts.Add(transform.gameObject.scene.name);
        var names = new List<string>();
        for (var cursor = transform; cursor != null; cursor = cursor.parent)
        {
            names.Add(cursor.name);
        }
        names.Reverse();
        parts.AddRange(names);
        return string.Join("/", parts);
    }

    private static Guid StableGuid(string key)
    {
        // MD5 yields exactly the 16 bytes a Guid needs. Hashing the prefixed UTF-8 key makes the
        // GUID depend on the key alone, so renaming any ancestor changes it.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes("MoreEpicerStorage:" + key));
        return new Guid(bytes);
    }

    // Divides a world size by a scale, treating a near-zero scale as one.
    internal static float LocalSize(float value, float scale)
    {
        // Example: 1.04 with scale 2 or -2 gives 0.52; with scale 0.0005 the value is returned
        // unchanged as 1.04.
        var divisor = Mathf.Abs(scale) < 0.001f ? 1f : Mathf.Abs(scale);
        return value / divisor;
    }
}
