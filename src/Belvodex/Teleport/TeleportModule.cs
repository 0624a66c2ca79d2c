/*
 * Load runs in a fixed order: first the shared log and host, then the settings, then every Harmony
 * patch in the assembly. Parts that need a live game are set up only when that game already
 * exists. Unload returns nothing to the host.
 */
using Belvodex.Hot;
using HarmonyLib;
using UnityEngine;

namespace Belvodex.Teleport
{
    /// <summary>
    /// The entry of the mod: <see cref="Load"/> reads the settings, applies the patches, adds the prefabs and the staff
    /// and starts the network part when a game runs; <see cref="Unload"/> ends every state the mod started.
    /// </summary>
    public class TeleportModule : IHotModule
    {
        public void Load(HotHost host)
        {
            TeleportPlugin.Log = host.Log;
            TeleportPlugin.Host = host;

            Settings.Load();
            // Patching comes early, so a game started later reaches Net.Start through StartOnGame.
            host.Harmony.PatchAll(typeof(TeleportModule).Assembly);

            // Prefabs are handed to the host only when Things.Ensure returns true.
            if (ZNetScene.instance != null && Things.Ensure(ZNetScene.instance.m_prefabs))
            {
                host.AddPrefabs(ZNetScene.instance, Things.Prefabs);
            }

            if (ObjectDB.instance != null)
            {
                Staff.Register(ObjectDB.instance);
            }

            if (Game.instance != null && ZRoutedRpc.instance != null)
            {
                Net.Start();
            }

            host.Log.LogInfo("teleport spells ready, version " + host.Version);
        }

        public System.Collections.Generic.Dictionary<string, string> Unload()
        {
            // The cast and the pick stop before Net.Stop destroys the Session that ticks them.
            Cast.Stop("the plugin unloads");
            Pick.Close();
            Net.Stop();
            Look.Clear();
            Totem.Unload();
            Staff.Unload();
            Things.Unload();
            return new System.Collections.Generic.Dictionary<string, string>();
        }
    }
}
