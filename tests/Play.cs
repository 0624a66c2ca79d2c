// Drives the module as the plug-in loader and the game do: one load for the run, then for each test
// the module loads again on its settings file and a new world comes up.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using Belvodex.Teleport;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Play
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("teleport").FullName;
    public static readonly string LoadLog;

    static Play()
    {
        Environment.CurrentDirectory = Folder;
        LoadLog = Capture(() => PluginLoader.Load(Path.Combine(AppContext.BaseDirectory, "TeleportSpells.dll")));
    }

    public static string Config => Path.Combine(Folder, "BepInEx", "config", "ralbevik.teleportspells.cfg");

    public static string Capture(Action act)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { act(); }
        finally
        {
            Console.SetOut(console);
            console.Write(log.ToString());
        }
        return log.ToString();
    }

    /// <summary>A new world, after the module loads again on these settings (none: the defaults).</summary>
    public static Player Start(World.Mode mode = World.Mode.Host, string settings = null)
    {
        World.Stop();
        Reload(settings);
        World.Start(mode);
        Step();
        return Player.m_localPlayer;
    }

    /// <summary>What a hot-reload caller does: Unload, unpatch, Load again.</summary>
    public static void Reload(string settings = null)
    {
        new TeleportModule().Unload();
        TeleportPlugin.Host.Harmony.UnpatchAll(TeleportSpellsPlugin.Id);
        if (settings != null) File.WriteAllText(Config, settings);
        else File.Delete(Config);
        new TeleportModule().Load(TeleportPlugin.Host);
    }

    public static void Step(float seconds = 0.05f)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += 0.05f)
        {
            Engine.Step(0.05f);
            ZInput.EndFrame();
        }
    }

    /// <summary>Steps frames in real time, so answers over the network come in, until the condition holds.</summary>
    public static bool Until(Func<bool> done, float seconds = 10f)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(50))
        {
            if (DateTime.Now > end) return false;
            Step();
        }
        return true;
    }

    public static ItemDrop.ItemData Give(Player player)
    {
        ItemDrop.ItemData staff = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Staff.PrefabName));
        player.EquipItem(staff);
        return staff;
    }

    public static string Attack(bool secondary = false)
    {
        ZInput.down.Add(secondary ? "SecondaryAttack" : "Attack");
        return Capture(() => Step());
    }

    /// <summary>A left click on the large map at the screen point over this world point.</summary>
    public static string Click(float x, float z)
    {
        ZInput.pointerPosition = new Vector3(x + Screen.width / 2f, z + Screen.height / 2f, 0f);
        ZInput.mouseLeftDown = true;
        return Capture(() => Step());
    }

    /// <summary>Staff in hand, a cast begun towards the Meadows portal.</summary>
    public static ItemDrop.ItemData CastToMeadows(Player player)
    {
        ItemDrop.ItemData staff = Give(player);
        Attack();
        Click(10f, 10f);
        return staff;
    }

    public static string[] DrawnPins => Minimap.instance.m_pins.Where(p => p.m_uiElement != null).Select(p => p.m_name).ToArray();
    public static GameObject Root(string name) => Engine.Roots.FirstOrDefault(r => r.name == name);
}
