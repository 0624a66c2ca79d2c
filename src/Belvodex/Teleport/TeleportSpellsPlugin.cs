/*
 * On Awake, builds a HotHost from the plugin's logger, a Harmony instance under Id, the plugin's
 * directory and a version tag made of Number plus a hash fingerprint, then hands it to
 * TeleportModule.Load.
 */
using System;
using System.Security.Cryptography;
using BepInEx;
using Belvodex.Hot;
using HarmonyLib;

namespace Belvodex.Teleport
{
    [BepInPlugin(Id, "Teleport Spells", Number)]
    public class TeleportSpellsPlugin : BaseUnityPlugin
    {
        public const string Id = "ralbevik.teleportspells";
        public const string Number = "0.1.0";

        private void Awake()
        {
            string dll = Info.Location;
            var host = new HotHost(Logger, new Harmony(Id), System.IO.Path.GetDirectoryName(dll), Number + "-" + Fingerprint(dll));
            new TeleportModule().Load(host);
        }

        /// <summary>The first four bytes of the plugin file's SHA-256, in lower-case hex.</summary>
        private static string Fingerprint(string dll)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(System.IO.File.ReadAllBytes(dll));
                    // Four bytes 0A 1B 2C 3D become "0A-1B-2C-3D", then "0a1b2c3d", giving a tag
                    // such as "0.1.0-0a1b2c3d".
                    return BitConverter.ToString(hash, 0, 4).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (Exception)
            {
                // A failed read or hash gives a tag such as "0.1.0-unknown" and loading continues.
                return "unknown";
            }
        }
    }
}
