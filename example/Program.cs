// The start: does the host's part and no more. It runs the plug-in loader on the module's dll,
// brings up the world as host, server or client, and turns each typed line into the game's input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using Belvodex.Teleport;
using TMPro;
using UnityEngine;

// Each Step advances the world by this many seconds, and the wait command counts its time in these
// same steps.
const float Frame = 0.05f;
World.Mode mode = args.Length > 0 ? Enum.Parse<World.Mode>(args[0], true) : World.Mode.Host;
if (args.Length > 1) ZNet.m_serverAddress = args[1];
// The port is read in the invariant culture, and anything that is not a whole number throws before
// the world starts.
if (args.Length > 2) ZNet.m_serverPort = int.Parse(args[2], CultureInfo.InvariantCulture);

// The dll is looked for in the folder of the running program, not in the working directory.
PluginLoader.Load(Path.Combine(AppContext.BaseDirectory, "TeleportSpells.dll"));
World.Start(mode);
Step();

if (mode == World.Mode.Server)
{
    // A dedicated server steps frames in real time until quit or the end of its input.
    var lines = new BlockingCollection<string>();
    // The console is read on its own thread, so the server keeps stepping frames while no line
    // arrives. It is a background thread, so it cannot hold the process open. CompleteAdding at
    // the end of input lets IsCompleted turn true once the queue is empty.
    new Thread(() => { for (string l; (l = Console.ReadLine()) != null;) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
    while (!lines.IsCompleted)
    {
        // TryTake waits at most one frame for a line, which paces an idle server at about one
        // frame each 0.05 s. A quit breaks before its frame, and every other line, or none, is
        // followed by one Step.
        if (lines.TryTake(out string line, TimeSpan.FromSeconds(Frame)) && !Do(line)) break;
        Step();
    }
}
else
{
    // Outside server mode the loop blocks on each line, so the world moves one frame per command,
    // plus the frames a wait asks for.
    for (string line; (line = Console.ReadLine()) != null && Do(line);) Step();
}
World.Stop();

void Step()
{
    // A client waits for the frame in real time, so the server's answers come in.
    if (mode == World.Mode.Client) Thread.Sleep(TimeSpan.FromSeconds(Frame));
    Engine.Step(Frame);
    // EndFrame comes after the engine step, so a press, click or move that Do put into ZInput is
    // seen by one frame's updates and then cleared.
    ZInput.EndFrame();
}

bool Do(string line)
{
    string[] word = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // A blank line is skipped without an echo, though the caller still steps a frame after it.
    if (word.Length == 0) return true;
    Console.WriteLine("> " + line.Trim());
    // Numbers are read in the invariant culture, so 0.5 works in any locale. A missing word or a
    // non-number throws, and nothing here catches it.
    float Number(int i) => float.Parse(word[i], CultureInfo.InvariantCulture);
    Player player = Player.m_localPlayer;
    Minimap map = Minimap.instance;
    switch (word[0])
    {
        case "quit": return false;
        case "give":
            // Each give adds a new staff to the inventory and equips that copy, so repeated gives
            // leave several staffs in the inventory.
            player.EquipItem(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Staff.PrefabName)));
            break;
        case "attack": ZInput.down.Add("Attack"); break;
        case "attack2": ZInput.down.Add("SecondaryAttack"); break;
        case "click":
            ZInput.mouseActive = true;
            // The pointer position is in screen pixels. The left button counts as down for one
            // frame, and the map acts on it only in large mode.
            ZInput.pointerPosition = new Vector3(Number(1), Number(2), 0f);
            ZInput.mouseLeftDown = true;
            break;
        case "pad":
            ZInput.mouseActive = false;
            ZInput.up.Add("JoyButtonA");
            break;
        case "map":
            Console.WriteLine($"map {map.m_mode}");
            foreach (Minimap.PinData pin in map.m_pins)
                Console.WriteLine($"  pin {(pin.m_name.Length > 0 ? pin.m_name : "(no name)")} at {pin.m_pos}, icon {pin.m_icon?.name ?? "none"}{(pin.m_uiElement != null ? ", drawn" : "")}");
            break;
        case "close": map.SetMapMode(Minimap.MapMode.Small); break;
        // The player adds this offset straight to its position in the next frame, so "move 1 0"
        // shifts it one metre along x.
        case "move": ZInput.move = new Vector3(Number(1), 0f, Number(2)); break;
        case "hit": player.Damage(Number(1)); break;
        case "unequip": player.UnequipItem(player.GetCurrentWeapon()); break;
        case "key": ZoneSystem.instance.SetGlobalKey(word[1], word.Length > 2 ? word[2] : ""); break;
        case "wait":
            // The count starts at one frame, and the main loop steps once more after the command.
            // "wait 1" therefore comes to about twenty frames, one second.
            for (float t = Frame; t < Number(1); t += Frame) Step();
            break;
        case "status":
            ItemDrop.ItemData held = player.GetCurrentWeapon();
            Console.WriteLine($"health {player.GetHealth():0.#}/{player.GetMaxHealth():0.#}, stamina {player.GetStamina():0.#}/{player.GetMaxStamina():0.#}, " +
                $"at {player.transform.position}, holding {(held == null ? "nothing" : $"{held.m_shared.m_name} ({held.m_durability:0.#}/{held.m_shared.m_maxDurability:0.#})")}, " +
                $"teleports {Game.instance.m_playerStats.GetValueOrDefault(PlayerStatType.Teleports)}");
            break;
        case "hover":
            // Nearness is measured from each active root object, not from the child that carries
            // the Hoverable. Everything under a root within 5 metres is listed.
            foreach (var h in Engine.Roots.Where(r => r.activeInHierarchy && Vector3.Distance(r.transform.position, player.transform.position) < 5f)
                         .SelectMany(r => r.GetComponentsInChildren<Hoverable>()))
                Console.WriteLine($"hover {h.GetHoverName()}: {h.GetHoverText().Replace("\n", " / ")}");
            break;
        case "scene":
            foreach (GameObject root in Engine.Roots.Where(r => r.activeInHierarchy))
            {
                Console.WriteLine($"{root.name} at {root.transform.position}");
                foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>()) Console.WriteLine($"  text \"{text.text}\"");
                foreach (Light light in root.GetComponentsInChildren<Light>()) Console.WriteLine($"  light {light.intensity:0.00}");
                foreach (AudioSource sound in root.GetComponentsInChildren<AudioSource>())
                    Console.WriteLine($"  sound {sound.clip?.name}, {(sound.isPlaying ? "playing" : "still")}, volume {sound.volume:0.00}, mixer {sound.outputAudioMixerGroup?.name ?? "none"}");
            }
            break;
        case "reload":
            // As a hot-reload caller does: the module unloads, its patches go, and it loads again.
            new TeleportModule().Unload();
            TeleportPlugin.Host.Harmony.UnpatchAll(TeleportSpellsPlugin.Id);
            new TeleportModule().Load(TeleportPlugin.Host);
            break;
        // An unknown command is reported but returns true, so the session goes on.
        default: Console.WriteLine("unknown: " + word[0]); break;
    }
    return true;
}
