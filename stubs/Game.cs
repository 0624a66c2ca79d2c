/*
 * Stand-in for the survival game the module plugs into, which can't be had here: the network
 * session and its objects (ZNet, ZDO, ZDOMan, ZNetView, ZNetScene), the item database, the player
 * with health, stamina, inventory and teleporting, items and recipes, the map with pins and explored
 * land, input, messages and world keys. Only what the module calls, doing what the game does with it.
 * Every method the module patches is called here where the game calls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every process (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object o) => o is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private int prefab;
    private long owner;
    public ZDOID m_uid;

    internal ZDO(ZDOID id, Vector3 at, int prefab, long owner)
    {
        m_uid = id;
        position = at;
        this.prefab = prefab;
        this.owner = owner;
    }

    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion turn) => rotation = turn;
    public void SetOwner(long uid) => owner = uid;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, string value) => values[hash] = value;
    public long GetLong(int hash, long defaultValue = 0L) => values.TryGetValue(hash, out object v) && v is long l ? l : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue;
    public string GetString(int hash, string defaultValue = "") => values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => connections[type] = target;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private readonly long session;
    private uint next;

    public ZDOMan(long session)
    {
        this.session = session;
        instance = this;
    }

    public static long GetSessionID() => instance.session;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(session, ++next), position, prefab, session);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        objects.Remove(zdo.m_uid);
        GameObject loaded = ZNetScene.instance?.FindInstance(zdo.m_uid);
        if (loaded != null) UnityEngine.Object.Destroy(loaded);
    }

    /// <summary>The objects of the world that are portals.</summary>
    public List<ZDO> GetPortalList() =>
        objects.Values.Where(z => Game.instance != null && Game.instance.PortalPrefabHash.Contains(z.GetPrefab())).ToList();
}

public class ZNetView : MonoBehaviour
{
    private ZDO zdo;
    public bool m_persistent;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[zdo.m_uid] = this;
    }

    public string GetPrefabName() => name.Replace("(Clone)", "");
    public ZDO GetZDO() => zdo;
    public void ClaimOwnership() => zdo?.SetOwner(ZDOMan.GetSessionID());
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Where(p => p != null)) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;

    public GameObject FindInstance(ZDOID id) =>
        m_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO().m_uid);
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }
}

public enum PlayerStatType { Deaths, Jumps, Builds, Crafts, Teleports }

public class Game : MonoBehaviour
{
    public static Game instance;
    public List<int> PortalPrefabHash = new List<int>();
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        PortalPrefabHash = ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<TeleportWorld>() != null)
            .Select(p => p.name.GetStableHashCode()).ToList();
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) =>
        m_playerStats[stat] = m_playerStats.GetValueOrDefault(stat) + amount;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        itemByHash.Clear();
        foreach (GameObject item in m_items.Where(i => i != null)) itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) && item != null ? item : null;
}

public class StatusEffect : ScriptableObject { }

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
    public string m_name = "";

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;
}

public class TombStone : MonoBehaviour
{
    public TMP_Text m_worldText;
}

public class Vagon : MonoBehaviour
{
    public AudioSource[] m_wheelLoops = Array.Empty<AudioSource>();
}

public static class Skills
{
    public enum SkillType { None, Swords, ElementalMagic = 9 }
}

public static class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_spirit;
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina, m_attackEitr, m_attackHealth, m_attackHealthPercentage;

    public Attack Clone() => (Attack)MemberwiseClone();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_teleportable = true;
            public Skills.SkillType m_skillType;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public bool m_canBeReparied = true;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public StatusEffect m_attackStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => items;

    /// <summary>A new item from its prefab's data, as picking it up or crafting it gives.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        items.Add(item);
        return item;
    }

    public bool IsTeleportable() => items.All(i => i.m_shared.m_teleportable);
}

public class ZSyncAnimation : MonoBehaviour
{
    public readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    public void SetBool(string name, bool value) => m_bools[name] = value;
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Vector3 m_moveDir;
    public float m_health = 100f;
    public float m_maxHealth = 100f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
    }

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public void SetHealth(float health) => m_health = Mathf.Clamp(health, 0f, m_maxHealth);
    public bool IsDead() => m_health <= 0f;

    /// <summary>A hit that takes this much health.</summary>
    public void Damage(float damage) => SetHealth(m_health - damage);
}

public class Humanoid : Character
{
    private float attackUntil = -1f;
    protected readonly Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
    public void UnequipItem(ItemDrop.ItemData item) { if (m_rightItem == item) m_rightItem = null; }
    public bool InAttack() => Time.time < attackUntil;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Only a running attack and an empty hand stop an attack here. The game's attacks also
        // need enough stamina or eitr and play their animation, while this one just blocks the
        // next 0.5 s.
        if (InAttack() || m_rightItem == null) return false;
        attackUntil = Time.time + 0.5f;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> players = new List<Player>();
    private float teleportUntil = -1f;
    private float staminaUsedAt = -10f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public long m_playerID;
    public string m_playerName = "";
    public bool m_attached;

    protected override void Awake()
    {
        base.Awake();
        players.Add(this);
    }

    public static List<Player> GetAllPlayers() => players.Where(p => p != null).ToList();
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool IsAttached() => m_attached;
    public bool IsTeleporting() => Time.time < teleportUntil;
    public bool IsTeleportable() => m_inventory.IsTeleportable();

    public void UseStamina(float amount)
    {
        m_stamina = Mathf.Max(0f, m_stamina - amount);
        staminaUsedAt = Time.time;
    }

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The player is moved at once here. The game's TeleportTo only starts a teleport: the move
        // happens frames later, after a fade, and a distant teleport waits for the area to load.
        if (IsTeleporting()) return false;
        transform.position = pos;
        transform.rotation = rot;
        teleportUntil = Time.time + 0.5f;
        return true;
    }

    private void Update()
    {
        // The controls: walking, attacks.
        m_moveDir = ZInput.move.normalized;
        // The full input vector is added to the position each frame, with no speed, delta time or
        // physics, unlike the game's character movement.
        transform.position += ZInput.move;
        if (ZInput.GetButtonDown("Attack")) StartAttack(null, false);
        if (ZInput.GetButtonDown("SecondaryAttack")) StartAttack(null, true);
        // Regeneration: stamina after a second of rest, health slowly.
        if (Time.time - staminaUsedAt > 1f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + 10f * Time.deltaTime);
        if (!IsDead()) SetHealth(m_health + 1f * Time.deltaTime);
    }

    public static void ClearPlayers() => players.Clear();
}

/// <summary>The controls of this frame, set by whoever types or clicks.</summary>
public static class ZInput
{
    public static readonly HashSet<string> down = new HashSet<string>();
    public static readonly HashSet<string> up = new HashSet<string>();
    public static Vector3 pointerPosition;
    public static Vector3 move;
    public static bool mouseActive = true;
    public static bool mouseLeftDown;

    public static bool IsMouseActive() => mouseActive;
    public static bool GetButtonDown(string name) => down.Contains(name);
    public static bool GetButtonUp(string name) => up.Contains(name);
    public static bool GetMouseButtonDown(int button) => button == 0 && mouseLeftDown;

    /// <summary>Ends the frame: presses and releases last one frame.</summary>
    public static void EndFrame()
    {
        down.Clear();
        up.Clear();
        move = Vector3.zero;
        mouseLeftDown = false;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    /// <summary>
    /// Messages are printed to the console rather than shown on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[{type}] {text}");
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake() => instance = this;

    public void StaminaBarEmptyFlash() => Console.WriteLine("[Hud] the stamina bar flashes");
}

public enum GlobalKeys { NoPortals, NoBossPortals, activeBosses }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly Dictionary<string, string> keys = new Dictionary<string, string>();

    private void Awake() => instance = this;

    public void SetGlobalKey(string name, string value = "") => keys[name.ToLowerInvariant()] = value;
    public bool GetGlobalKey(GlobalKeys key) => keys.ContainsKey(key.ToString().ToLowerInvariant());

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        return keys.TryGetValue(key.ToString().ToLowerInvariant(), out string text) &&
               float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public string m_bossEvent;

    private void Awake() => instance = this;

    public string GetBossEvent() => m_bossEvent;
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Death = 4, Bed, None = 15 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public RectTransform m_uiElement;
    }

    private const int ExploreCells = 256;
    /// <summary>
    /// The explored grid covers a 4096-metre square centred on the origin, far smaller than the
    /// game's world. Explore and IsExplored ignore anything past 2048 metres on either axis.
    /// </summary>
    private const float CellSize = 16f;
    private readonly bool[] explored = new bool[ExploreCells * ExploreCells];
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public List<PinData> m_pins = new List<PinData>();
    public bool m_pinUpdateRequired;
    public RectTransform m_largeMarker;
    public RectTransform m_largeShipMarker;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootLarge;
    public float m_removeRadius = 20f;
    public float m_largeZoom = 1f;

    /// <summary>How near a click must come to a pin, in metres.</summary>
    public float PinInteractRadius => m_removeRadius * m_largeZoom;

    private void Awake()
    {
        instance = this;
        RectTransform Part(string name, Transform parent)
        {
            var part = (RectTransform)new GameObject(name, true).transform;
            part.SetParent(parent, false);
            return part;
        }

        RectTransform large = Part("large", transform);
        m_mapImageLarge = Part("map_large", large).gameObject.AddComponent<RawImage>();
        m_pinRootLarge = Part("pin_root", large);
        m_largeMarker = Part("player_marker", large);
        m_largeShipMarker = Part("ship_marker", large);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) Explore(player.transform.position, 50f);
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        if (m_mode == MapMode.Large && ZInput.GetMouseButtonDown(0)) OnMapLeftClick();
        UpdateMap(player, Time.deltaTime, true);
    }

    private void LateUpdate()
    {
        if (m_pinUpdateRequired)
        {
            m_pinUpdateRequired = false;
            UpdatePins();
        }
    }

    public void SetMapMode(MapMode mode)
    {
        if (m_mode == mode) return;
        m_mode = mode;
        m_pinUpdateRequired = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMap(Player player, float dt, bool takeInput) => m_mapImageLarge.enabled = m_mode == MapMode.Large;

    /// <summary>Where a screen point of the large map is in the world: the map's centre is the world's, a pixel a metre.</summary>
    public Vector3 ScreenToWorldPoint(Vector3 screen) => new Vector3(screen.x - Screen.width / 2f, 0f, screen.y - Screen.height / 2f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick() => AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Icon0, "", true, false);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    /// <summary>Makes a marker on the large map for each pin that has none, and takes them off the small one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (m_mode != MapMode.Large) DestroyPinMarker(pin);
            else if (pin.m_uiElement == null)
            {
                pin.m_uiElement = (RectTransform)new GameObject("pin " + pin.m_name, true).transform;
                pin.m_uiElement.SetParent(m_pinRootLarge, false);
                pin.m_uiElement.anchoredPosition3D = new Vector3(pin.m_pos.x, pin.m_pos.z, 0f);
            }
        }
    }

    public void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) UnityEngine.Object.Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
    }

    private static int Cell(float metres) => (int)MathF.Floor(metres / CellSize) + ExploreCells / 2;

    public void Explore(Vector3 at, float radius)
    {
        for (int x = Cell(at.x - radius); x <= Cell(at.x + radius); x++)
            for (int z = Cell(at.z - radius); z <= Cell(at.z + radius); z++)
            {
                float cx = (x - ExploreCells / 2 + 0.5f) * CellSize - at.x, cz = (z - ExploreCells / 2 + 0.5f) * CellSize - at.z;
                if (x >= 0 && z >= 0 && x < ExploreCells && z < ExploreCells && cx * cx + cz * cz <= radius * radius)
                    explored[z * ExploreCells + x] = true;
            }
    }

    public bool IsExplored(Vector3 at)
    {
        int x = Cell(at.x), z = Cell(at.z);
        return x >= 0 && z >= 0 && x < ExploreCells && z < ExploreCells && explored[z * ExploreCells + x];
    }
}
