/*
 * Resolves and lists the mod's own files and registers game objects and calls for the teleport
 * spells. It keeps the mod folder, log, patcher and version given at construction. File lookups go
 * through ModFiles, and a miss throws instead of returning null. Listings come back as sorted,
 * slash-separated paths relative to the folder. Prefabs are put into a ZNetScene so that each name
 * appears once, and routed RPC handlers are removed by the stable hash of their names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Belvodex.Hot
{
    // Teleport spells' link to the plugin base: its log, patcher, version and
    // the files that ship next to it.
    public sealed class HotHost
    {
        private readonly string folder;

        public Dictionary<string, string> Handover { get; } = new Dictionary<string, string>();

        public bool InSync { get; internal set; } = true;

        internal HotHost(ManualLogSource log, Harmony harmony, string folder, string version)
        {
            Log = log;
            Harmony = harmony;
            this.folder = folder;
            Version = version;
        }

        public string Name => "teleport";
        public ManualLogSource Log { get; }
        public Harmony Harmony { get; }
        public bool Reloading => false;
        public string Version { get; }

        public bool IsDedicatedServer
            => ZNet.instance != null && ZNet.instance.IsDedicated();

        // The file at its path, falling back to the bare file name
        public string AssetPath(string relative)
        {
            // Tries the path as given first, then only its file name directly in the folder; null
            // means neither exists.
            string found = ModFiles.Find(folder, relative);
            if (found != null) return found;

            // Throwing here means AssetPath and ReadAsset never hand a null path to their callers.
            throw new FileNotFoundException(
                "Teleport Spells " + Version + " has no " + relative +
                " next to its dll, install the whole mod folder");
        }

        public byte[] ReadAsset(string relative) => File.ReadAllBytes(AssetPath(relative));

        public IEnumerable<string> Assets(string under)
        {
            // A missing directory yields an empty sequence rather than an exception.
            string path = Path.Combine(folder, under.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(path)) return Enumerable.Empty<string>();

            // Substring(folder.Length + 1) removes the folder and one separator, so folder
            // "mods/hot" and file "mods/hot/assets/a.png" give "assets/a.png". The sort makes the
            // order the same on every call.
            return Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                .Select(file => file.Substring(folder.Length + 1)
                    .Replace(Path.DirectorySeparatorChar, '/'))
                .OrderBy(relative => relative);
        }

        public void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs)
        {
            // The hashed name lookup is updated only when the scene is the current instance.
            bool live = ZNetScene.instance == scene;
            foreach (GameObject prefab in prefabs)
            {
                // Prefabs with the same name are removed before adding, so adding one again
                // replaces it instead of duplicating it. Null entries in the list are left alone.
                scene.m_prefabs.RemoveAll(
                    p => p != null && p.name == prefab.name);
                scene.m_prefabs.Add(prefab);
                if (live) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        public void UnregisterRpc(IEnumerable<string> names)
        {
            // With no routed RPC instance there is nothing to remove. Handlers are keyed by the
            // stable hash of their name.
            if (ZRoutedRpc.instance == null) return;
            foreach (string name in names)
                ZRoutedRpc.instance.m_functions.Remove(name.GetStableHashCode());
        }
    }
}
