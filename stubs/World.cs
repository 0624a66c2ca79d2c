/*
 * Stand-in for the game's content and its start: the vanilla prefabs the module looks up by name,
 * and a small world of connected and unconnected portals with tags, part of it in explored land,
 * brought up in the game's order (ZNet, ZNetScene, ObjectDB, Game, Minimap, Player) as a host (a
 * player who is also the server), a dedicated server (no player, no graphics device) or a client.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

public static class World
{
    public enum Mode { Host, Server, Client }

    /// <summary>The portals of the world: tag, place, turn about y, and the tag it leads to.</summary>
    public static readonly (string Tag, Vector3 At, float Yaw, string To)[] Portals =
    {
        ("Meadows", new Vector3(10f, 30f, 10f), 0f, "Black Forest"),
        ("Black Forest", new Vector3(300f, 32f, -200f), 90f, "Meadows"),
        ("Swamp", new Vector3(-250f, 28f, 150f), 180f, "Mountain"),
        ("Mountain", new Vector3(900f, 80f, 600f), 0f, "Swamp"),
        ("Lonely", new Vector3(100f, 30f, -50f), 0f, null),
    };

    /// <summary>Land explored around the world's centre, in metres.</summary>
    public const float ExploredRadius = 400f;
    public static readonly Vector3 Spawn = new Vector3(0f, 30f, 0f);

    public static void Start(Mode mode)
    {
        // Unity's SystemInfo.graphicsDeviceType can only be read, but this stub lets it be set, so
        // a dedicated server runs with no graphics device.
        SystemInfo.graphicsDeviceType = mode == Mode.Server ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        List<GameObject> content = Content();

        Scene<ZNet>("_ZNet", net => { net.m_isServer = mode != Mode.Client; net.m_isDedicated = mode == Mode.Server; });
        Scene<ZNetScene>("_NetScene", scene => scene.m_prefabs.AddRange(content));
        // The menu's item database is copied into the game's, as the game does on loading a world.
        var menuDB = Prefab("_MenuObjectDB").AddComponent<ObjectDB>();
        menuDB.m_items.AddRange(content.Where(p => p.GetComponent<ItemDrop>() != null));
        Scene<ObjectDB>("_GameMain", _ => { }).CopyOtherDB(menuDB);
        Scene<Game>("_Game", _ => { });
        Scene<ZoneSystem>("_ZoneSystem", _ => { });
        Scene<RandEventSystem>("_RandEventSystem", _ => { });
        Scene<MessageHud>("_MessageHud", _ => { });
        Scene<Hud>("_Hud", _ => { });
        Minimap map = Scene<Minimap>("_Minimap", _ => { });
        map.Explore(Vector3.zero, ExploredRadius);

        if (mode != Mode.Client)
        {
            int portal = "portal_wood".GetStableHashCode();
            var made = Portals.ToDictionary(p => p.Tag, p =>
            {
                ZDO zdo = ZDOMan.instance.CreateNewZDO(p.At, portal);
                zdo.SetRotation(Quaternion.Euler(0f, p.Yaw, 0f));
                zdo.Set(ZDOVars.s_tag, p.Tag);
                return zdo;
            });
            foreach (var p in Portals.Where(p => p.To != null))
                made[p.Tag].SetConnection(ZDOExtraData.ConnectionType.Portal, made[p.To].m_uid);
        }

        if (mode != Mode.Server)
        {
            Player player = Scene<Player>("Player", p =>
            {
                p.gameObject.AddComponent<ZNetView>();
                p.gameObject.AddComponent<ZSyncAnimation>();
                p.m_playerID = ZDOMan.GetSessionID();
                p.m_playerName = "Ragna";
                p.transform.position = Spawn;
            });
            Player.m_localPlayer = player;
        }
    }

    /// <summary>Ends the world: every object goes, and each part of the game forgets it.</summary>
    public static void Stop()
    {
        ZNet.instance?.Shutdown();
        Engine.Clear();
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        Game.instance = null;
        Minimap.instance = null;
        ZoneSystem.instance = null;
        RandEventSystem.instance = null;
        MessageHud.instance = null;
        Hud.instance = null;
        ZDOMan.instance = null;
        Player.m_localPlayer = null;
        Player.ClearPlayers();
        ZInput.EndFrame();
    }

    /// <summary>An object of the scene: made inactive, set up, then woken as a loaded scene wakes.</summary>
    private static T Scene<T>(string name, System.Action<T> setup) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T part = go.AddComponent<T>();
        setup(part);
        go.SetActive(true);
        return part;
    }

    /// <summary>
    /// Unity loads prefabs from asset files, but here each one is a GameObject built in code and
    /// marked with the stub's asset flag.
    /// </summary>
    private static GameObject Prefab(string name) => new GameObject(name) { asset = true };

    private static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    private static Mesh Box(string name, Vector3 size)
    {
        var mesh = new Mesh { name = name };
        var corners = new List<Vector3>();
        for (int i = 0; i < 8; i++)
            corners.Add(new Vector3(((i & 1) - 0.5f) * size.x, (i & 2) == 0 ? 0f : size.y, (((i >> 2) & 1) - 0.5f) * size.z));
        mesh.SetVertices(corners);
        mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Model(GameObject go, Material material, Vector3 size)
    {
        GameObject model = Child(go, "model", Vector3.zero);
        model.AddComponent<MeshFilter>().sharedMesh = Box(go.name, size);
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
        go.AddComponent<BoxCollider>().size = size;
    }

    private static ItemDrop Item(string name, string title, Material material)
    {
        GameObject go = Prefab(name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = title;
        drop.m_itemData.m_shared.m_maxStackSize = 50;
        Model(go, material, new Vector3(0.3f, 0.3f, 0.3f));
        return drop;
    }

    /// <summary>The vanilla prefabs the module looks up, each with the parts it reads.</summary>
    private static List<GameObject> Content()
    {
        // Unity's Shader has no public constructor and shaders come from Shader.Find or a bundle,
        // but here one is built from its name and the property names it accepts.
        var piece = new Shader("Custom/Piece", "_MainTex", "_Color", "_BumpMap", "_BumpScale", "_MetallicTex", "_Metallic", "_MetallicAlphaGloss",
            "_EmissionColor", "_EmissionMap", "_MoveableObject", "_TriplanarLocalPos", "_ValueNoise", "_ValueNoiseVertex", "_RippleDistance");
        var additive = new Shader("Legacy Shaders/Particles/Additive", "_MainTex", "_TintColor");
        new Shader("Sprites/Default", "_MainTex", "_Color");
        var iron = new Material(piece) { name = "Ironbeam_mat" };
        var wood = new Material(piece) { name = "woodwall" };
        var glow = new Material(additive) { name = "portal_flames" };
        Sprite Icon(string name) => Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));

        ItemDrop staff = Item("StaffFireball", "$item_stafffireball", wood);
        GameObject attach = Child(staff.gameObject, "attach", new Vector3(0f, 0.05f, 0.02f));
        attach.transform.localRotation = Quaternion.Euler(0f, 180f, 90f);
        staff.gameObject.AddComponent<LODGroup>();
        ItemDrop.ItemData.SharedData fireball = staff.m_itemData.m_shared;
        fireball.m_maxStackSize = 1;
        fireball.m_skillType = Skills.SkillType.ElementalMagic;
        fireball.m_useDurability = true;
        fireball.m_maxDurability = 200f;
        fireball.m_damages.m_fire = 80f;
        fireball.m_attack = new Attack { m_attackAnimation = "staff_fireball", m_attackEitr = 35f };
        fireball.m_secondaryAttack = new Attack { m_attackAnimation = "staff_summon", m_attackEitr = 60f };
        fireball.m_icons = new[] { Icon("staff_fireball") };

        GameObject beam = Prefab("woodiron_beam");
        beam.AddComponent<Piece>().m_name = "$piece_woodironbeam";
        Model(beam, iron, new Vector3(0.2f, 2f, 0.2f));

        GameObject table = Prefab("piece_magetable");
        table.AddComponent<Piece>().m_name = "$piece_magetable";
        table.AddComponent<CraftingStation>().m_name = "$piece_magetable";

        GameObject portal = Prefab("portal_wood");
        portal.AddComponent<ZNetView>();
        portal.AddComponent<Piece>().m_icon = Icon("portal_wood");
        portal.AddComponent<TeleportWorld>().m_exitDistance = 1f;
        Child(portal, "particles", Vector3.up).AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = glow;

        GameObject pieces = Prefab("_HammerPieceTable");
        pieces.AddComponent<PieceTable>().m_pieces.AddRange(new[] { table, beam, portal });
        ItemDrop hammer = Item("Hammer", "$item_hammer", wood);
        hammer.m_itemData.m_shared.m_buildPieces = pieces.GetComponent<PieceTable>();

        GameObject cart = Prefab("Cart");
        AudioSource wheels = Child(cart, "wheel_loop", Vector3.zero).AddComponent<AudioSource>();
        // Unity makes an AudioMixerGroup only inside an AudioMixer, but this stub builds one from
        // a name alone.
        wheels.outputAudioMixerGroup = new AudioMixerGroup("SFX");
        cart.AddComponent<Vagon>().m_wheelLoops = new[] { wheels };

        GameObject grave = Prefab("Player_tombstone");
        Model(grave, wood, new Vector3(0.8f, 1.1f, 0.3f));
        GameObject canvas = new GameObject("canvas", true);
        canvas.transform.SetParent(grave.transform, false);
        canvas.transform.localPosition = new Vector3(0f, 1.45f, 0f);
        canvas.AddComponent<Canvas>();
        GameObject text = new GameObject("text", true);
        text.transform.SetParent(canvas.transform, false);
        grave.AddComponent<TombStone>().m_worldText = text.AddComponent<TMP_Text>();

        return new List<GameObject>
        {
            staff.gameObject, beam, table, portal, hammer.gameObject, cart, grave,
            Item("YggdrasilWood", "$item_yggdrasilwood", wood).gameObject,
            Item("BlackCore", "$item_blackcore", wood).gameObject,
            Item("Eitr", "$item_eitr", glow).gameObject,
        };
    }
}
