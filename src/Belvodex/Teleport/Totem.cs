/*
 * Builds one prefab for a persistent, player-owned marker, places copies that carry the owner's id
 * and name on their ZDO, and keeps each player's link to their copy as a pipe-joined string in
 * that player's custom data. Read parses that string, and every other step trusts only it: Mine
 * turns it into a landing spot, Tick draws or drops the minimap pin from it, and ArriveHome marks
 * the linked object for removal. Tick later destroys the marked object, or deletes its saved data
 * after a grace period, and Forget clears the link so another totem may be placed. Name plates
 * copy the game's grave text, which is found once and cached in static fields. Build must run
 * before Place, since Place clones Prefab.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Belvodex.Teleport;

/// <summary>The Passage Totem, a player's way back.</summary>
public static class Totem {
    /// <summary>The prefab's name.</summary>
    public const string PrefabName = "bf_passage_totem";

    /// <summary>The name the map and the hover show.</summary>
    public const string Name = "Passage Totem";

    /// <summary>The model and icon asset the totem is built from.</summary>
    private const string Model = "passage_totem";

    /// <summary>The key of the link to the totem in the caster's custom data.</summary>
    private const string DataKey = "bf_passage_totem";

    /// <summary>The builder's player id, on the totem's ZDO.</summary>
    private static readonly int OwnerKey = "bf_passage_owner".GetStableHashCode();

    /// <summary>What the caster was called.</summary>
    private static readonly int OwnerNameKey = "bf_passage_owner_name".GetStableHashCode();

    /// <summary>The built totem, which placing clones.</summary>
    public static GameObject Prefab { get; private set; }

    /// <summary>Stand ahead, so the caster is not dumped into the geometry.</summary>
    private const float LandAhead = 1.2f;

    /// <summary>Up off the totem's own model.</summary>
    private const float LandUp = 1f;

    /// <summary>The totem on the minimap.</summary>
    private static Minimap.PinData pin;

    /// <summary>The map the pin went onto.</summary>
    private static Minimap pinMap;

    /// <summary>After this long, a totem no instance has loaded is taken out.</summary>
    /// <remarks>
    ///   The wait covers the join: a totem on a zone not loaded yet is still to come when the caster lands.
    /// </remarks>
    private const float RemoveWithin = 15f;
    /// <summary>
    /// The Time.time after which Tick stops waiting for a loaded instance and deletes the saved
    /// object instead; for example, arriving at 100 s gives 115 s.
    /// </summary>
    private static float removeUntil;

    /// <summary>The height of the totem's model.</summary>
    private static float top;

    /// <summary>How to build the totem.</summary>
    /// <param name="iron">The material the model's slots are made from.</param>
    public static bool Build(Material iron) {
        // Every child gets the same "piece" layer as the root, so the model and colliders behave
        // as one piece.
        int layer = LayerMask.NameToLayer("piece");

        GameObject go = new(PrefabName) { layer = layer };
        go.transform.SetParent(Things.Holder, false);

        // The totem persists in the world's own file and is handed to every client that joins.
        go.AddComponent<ZNetView>().m_persistent = true;

        Models.Model model = Models.Load(Model);
        GameObject visual = new("model") { layer = layer };
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<MeshFilter>().sharedMesh = model.mesh;
        // One material per model slot, in slot order; Unity pairs sharedMaterials with submeshes
        // by index, so this order must match the mesh's submeshes.
        visual.AddComponent<MeshRenderer>().sharedMaterials = model.slots.Select(slot => Things.For(slot, iron)).ToArray();

        // One child BoxCollider per box in the model, each with its own center, rotation and size,
        // so the collision shape follows the model more closely than one box could.
        foreach (Models.Box box in model.boxes) {
            GameObject collider = new("collider") { layer = layer };
            collider.transform.SetParent(go.transform, false);
            collider.transform.localPosition = box.center;
            collider.transform.localRotation = box.rotation;
            collider.AddComponent<BoxCollider>().size = box.size;
        }

        // The hover text.
        go.AddComponent<TotemHover>();

        // The name, over the totem, in the game's own grave text.
        go.AddComponent<TotemName>();

        // Measured on the mesh rather than set, so a re-export that changes the height changes the
        // place the name goes.
        top = model.mesh.bounds.max.y;

        // Prefab is assigned only after every component is added, so a Build that throws part way
        // leaves it null.
        Prefab = go;
        TeleportPlugin.Log.LogInfo($"{Name} built: {PrefabName}, {model.mesh.vertexCount} vertices, {model.boxes.Count} colliders, {top:0.00} m high");
        return true;
    }

    /// <summary>A copy of the game's own grave text, placed over the totem.</summary>
    /// <returns>The text, or <c>null</c> if the game had offered none.</returns>
    public static TMP_Text NamePlate(GameObject totem) {
        // The search runs at most once per session when it fails with a scene present; if
        // ZNetScene did not exist yet, graveMissing stays false and the next call searches again.
        if (grave == null && !graveMissing) FindGrave();
        if (grave == null) return null;

        GameObject holder = new("name place") { layer = grave.layer };
        holder.transform.SetParent(totem.transform, false);
        // The holder sits at the model's top plus the grave's lift; for example, a top of 2.0 and
        // a lift of 0.35 place it 2.35 m up.
        holder.transform.localPosition = new Vector3(0f, top + graveLift, 0f);

        GameObject plate = Object.Instantiate(grave, holder.transform, false);
        plate.name = "name";
        // A UI copy is placed by its rect, anything else by its local position.
        if (plate.transform is RectTransform rect) rect.anchoredPosition3D = Vector3.zero;
        else plate.transform.localPosition = Vector3.zero;

        // Inactive texts are included; this is null if the copy holds no TMP_Text.
        return plate.GetComponentInChildren<TMP_Text>(true);
    }

    /// <summary>The grave's name holder, and how far above the grave's model it sits.</summary>
    private static GameObject grave;
    /// <summary>
    /// Height of the grave's canvas above the grave's mesh top, measured in the grave root's space.
    /// </summary>
    private static float graveLift;
    /// <summary>
    /// Set only when ZNetScene existed and held no grave with a text, so it does not block a later
    /// search when the scene was simply not ready.
    /// </summary>
    private static bool graveMissing;

    /// <summary>From the game's graves: the name holder of the first grave with a text, and its height above the grave's model.</summary>
    private static void FindGrave() {
        // The first prefab in ZNetScene's list with a TombStone whose m_worldText is set wins, so
        // the prefab order decides which grave is copied.
        TMP_Text text = ZNetScene.instance != null
            ? ZNetScene.instance.m_prefabs
                .Where(go => go != null)
                .Select(go => go.GetComponent<TombStone>())
                .Where(t => t != null && t.m_worldText != null)
                .FirstOrDefault()?.m_worldText
            : null;
        if (text == null) {
            graveMissing = ZNetScene.instance != null;
            TeleportPlugin.Log.LogWarning($"{Name}: the game has no grave with a text, the totems show no name");
            return;
        }

        Transform root = text.transform.root;

        // Each Canvas found on the way up overwrites the last, so the one nearest the root wins;
        // with none, the text's own object is used.
        Transform canvas = text.transform;
        for (Transform t = text.transform; t != null && t != root; t = t.parent)
            if (t.GetComponent<Canvas>() != null) canvas = t;

        float mesh = Top(root);

        // In the grave's own root's terms.
        graveLift = root.InverseTransformPoint(canvas.position).y - mesh;
        grave = canvas.gameObject;

        TeleportPlugin.Log.LogInfo($"{Name}: the name of {root.name} from its {grave.name}, {graveLift:0.00} m over the top as over the stone at {mesh:0.00} m, at {top + graveLift:0.00} m");
    }

    /// <summary>The top of the active meshes under a root, in the root's own terms.</summary>
    private static float Top(Transform root) {
        // Starts at 0, so meshes lying wholly below the root's origin still give 0.
        float top = 0f;
        foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true)) {
            bool active = true;
            // A mesh counts only if its object and every parent below the root are activeSelf; the
            // root's own flag is not checked.
            for (Transform t = filter.transform; t != null && t != root; t = t.parent) active &= t.gameObject.activeSelf;
            if (filter.sharedMesh == null || !active) continue;

            Bounds b = filter.sharedMesh.bounds;
            // The eight corners of the local bounds: bit 0 picks x, bit 1 y and bit 2 z, so i = 6
            // takes min.x, max.y and max.z. Each corner goes to world space, then into the root's
            // space, so any rotation or scale in between is counted.
            for (int i = 0; i < 8; i++) {
                Vector3 corner = new((i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
                top = Mathf.Max(top, root.InverseTransformPoint(filter.transform.TransformPoint(corner)).y);
            }
        }
        return top;
    }

    /// <summary>Where the caster's totem lands them, and which way they face.</summary>
    public static bool Mine(out Vector3 landing, out Quaternion facing) {
        // Defaults are set first, so a false return leaves zero and identity.
        landing = Vector3.zero;
        facing = Quaternion.identity;

        if (!Read(out ZDOID id, out Vector3 at, out float yaw)) return false;

        facing = Quaternion.Euler(0f, yaw, 0f);
        // For a totem at (10, 0, 5) with a yaw of 90, facing * forward is (1, 0, 0), so the
        // landing is (11.2, 1, 5).
        landing = at + facing * Vector3.forward * LandAhead + Vector3.up * LandUp;
        return true;
    }

    /// <summary>Builds the totem for a player, where they stand, and keeps the link to it in their custom data.</summary>
    public static void Place(Player player, Vector3 at, float yaw) {
        // The owner keys are written at once, before the copy's Start runs, so TotemName reads
        // them on its first frame.
        ZDO zdo = Object.Instantiate(Prefab, at, Quaternion.Euler(0f, yaw, 0f)).GetComponent<ZNetView>().GetZDO();
        zdo.Set(OwnerKey, player.GetPlayerID());
        zdo.Set(OwnerNameKey, player.GetPlayerName());

        CultureInfo culture = CultureInfo.InvariantCulture;
        // Six fields, user|id|x|y|z|yaw, written with "R" and the invariant culture so Read gets
        // back the exact floats on any locale. A new link overwrites the old one without touching
        // the older totem.
        player.m_customData[DataKey] = string.Join('|',
            zdo.m_uid.UserID.ToString(culture), zdo.m_uid.ID.ToString(culture),
            at.x.ToString("R", culture), at.y.ToString("R", culture), at.z.ToString("R", culture),
            yaw.ToString("R", culture));

        // Clears the old pin so the next Tick adds one at the new spot.
        DropPin();
        TeleportPlugin.Log.LogInfo($"{Name} of {player.GetPlayerName()} placed at {at}, {zdo.m_uid}");
    }

    /// <summary>Called on arrival at the totem: marks it to be taken down.</summary>
    public static void ArriveHome() {
        // With no readable link there is nothing to mark.
        if (!Read(out ZDOID id, out _, out _)) return;

        removing = id;
        removeUntil = Time.time + RemoveWithin;
    }

    /// <summary>Keeps the totem's pin on the map and, once its player is back, takes it down.</summary>
    public static void Tick() {
        // With no local player the pin is taken off the map; a later tick with one adds it back.
        Player player = Player.m_localPlayer;
        if (player == null) {
            DropPin();
            return;
        }

        bool placed = Read(out ZDOID id, out Vector3 at, out float yaw);
        if (placed && Minimap.instance != null) {
            // A new pin is added when there is none or the Minimap has been replaced, so each map
            // gets exactly one.
            if (pin == null || pinMap != Minimap.instance) {
                pin = Minimap.instance.AddPin(at, Minimap.PinType.None, Name, false, false);
                pin.m_icon = Models.Icon(Model);
                pinMap = Minimap.instance;
            }
        } else if (!placed) DropPin();

        // Nothing happens while nothing is marked or the player is still teleporting, so removal
        // waits until the arrival is complete.
        if (removing.IsNone() || player.IsTeleporting()) return;

        // FindInstance gives the loaded object for the id, or null if this peer has not loaded it.
        GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(removing) : null;
        if (instance != null) {
            // Claimed before the destroy so this peer may remove it.
            instance.GetComponent<ZNetView>().ClaimOwnership();
            ZNetScene.instance.Destroy(instance);

            TeleportPlugin.Log.LogInfo($"{Name} {removing} taken down, its player is back");
            Forget(player);
            return;
        }

        // A grace before the saved object is taken, because having no instance means only that
        // this peer has not loaded the zone (see RemoveWithin).
        if (Time.time < removeUntil) return;

        // After the grace period, a null ZDO means the object is already gone, and only the link
        // is dropped.
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(removing) : null;
        if (zdo != null) {
            // Claimed so the saved object can be destroyed from here.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
            TeleportPlugin.Log.LogWarning($"{Name} {removing} did not load in {RemoveWithin:0} s, its saved object was deleted");
        } else TeleportPlugin.Log.LogWarning($"{Name} {removing} no longer exists, the link to it is dropped");

        Forget(player);
    }

    /// <summary>Clears the module's own state so a reload starts clean.</summary>
    public static void Unload() {
        // The player's link in custom data is kept, so a totem placed before a reload is still
        // found after it.
        DropPin();
        removing = ZDOID.None;
        Prefab = null;
    }

    /// <summary>Drops the link, which is what lets the caster place another.</summary>
    private static void Forget(Player player) {
        // Removing the key makes Read return false, which is what the placing side checks.
        player.m_customData.Remove(DataKey);
        removing = ZDOID.None;
        DropPin();
    }

    /// <summary>Removes this module's pin from the map it went onto.</summary>
    private static void DropPin() {
        // The pin is removed only from the map it was added to; if that map has been replaced, the
        // stale reference is just cleared.
        if (pin != null && pinMap != null && pinMap == Minimap.instance) pinMap.RemovePin(pin);
        pin = null;
        pinMap = null;
    }

    /// <summary>Reads the link the caster carries in their custom data.</summary>
    private static bool Read(out ZDOID id, out Vector3 at, out float yaw) {
        id = ZDOID.None;
        at = Vector3.zero;
        yaw = 0f;

        Player player = Player.m_localPlayer;
        // No local player or no link returns false without a warning.
        if (player == null || !player.m_customData.TryGetValue(DataKey, out string saved)) return false;

        string[] parts = saved.Split('|');
        CultureInfo culture = CultureInfo.InvariantCulture;
        // All six fields must parse, or the link is deleted so the warning shows only once; for
        // example, "5|12|1.5|20|-3|90" gives the id (5, 12), the position (1.5, 20, -3) and a yaw
        // of 90.
        if (parts.Length != 6
            || !long.TryParse(parts[0], NumberStyles.Integer, culture, out long user)
            || !uint.TryParse(parts[1], NumberStyles.Integer, culture, out uint serial)
            || !float.TryParse(parts[2], NumberStyles.Float, culture, out float x)
            || !float.TryParse(parts[3], NumberStyles.Float, culture, out float y)
            || !float.TryParse(parts[4], NumberStyles.Float, culture, out float z)
            || !float.TryParse(parts[5], NumberStyles.Float, culture, out yaw)) {
            TeleportPlugin.Log.LogWarning($"{Name}: the saved link {saved} cannot be read, it is dropped");
            player.m_customData.Remove(DataKey);
            return false;
        }

        id = new ZDOID(user, serial);
        at = new Vector3(x, y, z);
        return true;
    }

    /// <summary>The name of the totem's builder.</summary>
    /// <returns>What the object's builder wrote, empty if it wrote none.</returns>
    public static string OwnerName(ZNetView view) {
        // Returns an empty string when there is no view or no ZDO.
        ZDO zdo = view != null ? view.GetZDO() : null;
        return zdo != null ? zdo.GetString(OwnerNameKey) : "";
    }

    /// <summary>
    /// True only when a view, its ZDO and a local player all exist and the stored owner id equals
    /// the local player's id.
    /// </summary>
    public static bool IsMine(ZNetView view) {
        ZDO zdo = view != null ? view.GetZDO() : null;
        return zdo != null && Player.m_localPlayer != null && zdo.GetLong(OwnerKey) == Player.m_localPlayer.GetPlayerID();
    }

    /// <summary>The totem waiting to be taken down.</summary>
    private static ZDOID removing = ZDOID.None;
}
