/*
 * Ensure is the single place that creates the holder and builds both prefabs from a name-indexed
 * view of the game's prefabs. It is reached from the ZNetScene Awake prefix and, through
 * Staff.Register, from both ObjectDB postfixes, and it returns at once after both prefabs exist.
 * For caches materials by slot, Costs parses the recipe setting, and Unload clears the holder and
 * caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex.Teleport
{
    /// <summary>
    /// The prefabs and the bookkeeping every other file needs: one holder for all of them, the
    /// wrought iron the two models are cast in, and hooks on the prefab list and the item
    /// database so they are in both when the game looks.
    /// </summary>
    public static class Things
    {
        private const string MaterialPrefab = "woodiron_beam";
        private const string MaterialName = "Ironbeam_mat";
        private const float GlowStrength = 2.5f;

        /// <summary>
        /// Created on the first Ensure that finds the iron material, and kept until Unload.
        /// </summary>
        private static GameObject holder;
        /// <summary>
        /// Keyed by slot name and shared by both models until Unload clears it.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// <summary>
        /// Where both of the plugin's prefabs live, under an inactive holder.
        /// </summary>
        public static Transform Holder => holder.transform;

        /// <summary>
        /// Both prefabs, those that exist, for the prefab list.
        /// </summary>
        public static IEnumerable<GameObject> Prefabs =>
            new[] { Staff.Item, Totem.Prefab }.Where(p => p != null);

        public static bool Ensure(IEnumerable<GameObject> vanilla)
        {
            if (Staff.Item != null && Totem.Prefab != null)
            {
                return true;
            }

            // When several prefabs share a name, the first one is kept.
            Dictionary<string, GameObject> byName = vanilla.Where(go => go != null).GroupBy(go => go.name).ToDictionary(g => g.Key, g => g.First());
            Material iron = byName.TryGetValue(MaterialPrefab, out GameObject beam)
                ? beam.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).FirstOrDefault(m => m != null && m.name == MaterialName)
                : null;
            // Without the iron material, Ensure returns false before anything is created, and a
            // later call tries again.
            if (iron == null)
            {
                return false;
            }

            if (holder == null)
            {
                holder = new GameObject("BelvodexTeleportPrefabs");
                // Inactive, so clones parented here don't run as live objects; DontDestroyOnLoad
                // keeps it across scene loads.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            Look.Prepare(byName);
            // Each build runs only if its prefab is missing, so a failed half is retried on the
            // next call while a finished half is kept.
            bool staffBuilt = Staff.Item != null || Staff.Build(byName, iron);
            bool totemBuilt = Totem.Prefab != null || Totem.Build(iron);
            return staffBuilt && totemBuilt;
        }

        /// <summary>
        /// One material per surface the two models name, shared between them.
        /// </summary>
        public static Material For(string slot, Material iron)
        {
            if (materials.TryGetValue(slot, out Material shared))
            {
                return shared;
            }

            // Copies the iron shader and its settings, with a white tint so the textures show
            // unchanged.
            var material = new Material(iron) { name = "teleport " + slot, color = Color.white };

            foreach ((string flag, float value) in new[]
            {
                ("_MoveableObject", 1f), ("_TriplanarLocalPos", 1f), ("_ValueNoise", 0f), ("_ValueNoiseVertex", 0f),
                ("_RippleDistance", 0f), ("_BumpScale", 1f), ("_Metallic", 1f), ("_MetallicAlphaGloss", 1f),
            })
            {
                // Only properties the shader actually has are set.
                if (material.HasProperty(flag))
                {
                    material.SetFloat(flag, value);
                }
            }

            // When no graphics device is present, as on a headless server, texture loading is
            // skipped and the material keeps the iron's textures.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                Texture2D color = Models.Texture("textures/" + slot + "_color.png", false);
                material.SetTexture("_MainTex", color);
                material.mainTextureScale = Vector2.one;
                material.mainTextureOffset = Vector2.zero;
                material.DisableKeyword("_PARALLAXMAP");
                material.SetTexture("_BumpMap", Models.Texture("textures/" + slot + "_normal.png", true));
                material.SetTexture("_MetallicTex", Models.Texture("textures/" + slot + "_metal.png", true));
                // A slot ending in "_glow" also emits light, using its colour texture as the
                // emission map at 2.5 times white.
                if (slot.EndsWith("_glow", StringComparison.Ordinal))
                {
                    material.EnableKeyword("_EMISSION");
                    if (material.HasProperty("_EmissionMap"))
                    {
                        material.SetTexture("_EmissionMap", color);
                    }
                    material.SetColor("_EmissionColor", Color.white * GlowStrength);
                }
            }

            materials[slot] = material;
            return material;
        }

        public static void Unload()
        {
            if (holder != null)
            {
                // Destroying the holder also destroys both prefabs parented under it.
                UnityEngine.Object.Destroy(holder);
                holder = null;
            }
            materials.Clear();
            Models.Clear();
        }

        /// <summary>The staff's "name:amount, name:amount" line, looked up in the item table.</summary>
        public static Piece.Requirement[] Costs(ObjectDB db, string cost)
        {
            var list = new List<Piece.Requirement>();
            // For "A:3, B:x, C", A is added with 3, while B (an amount that isn't an integer) and
            // C (no amount) are skipped with a warning each.
            foreach (string part in cost.Split(','))
            {
                string[] pair = part.Split(':');
                var item = pair.Length == 2 ? db.GetItemPrefab(pair[0].Trim())?.GetComponent<ItemDrop>() : null;
                // The amount must parse as a whole number in the invariant culture and be at least
                // 1.
                if (item == null || !int.TryParse(pair[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int amount) || amount < 1)
                {
                    TeleportPlugin.Log.LogWarning($"teleport spells: the cost {part.Trim()} names no item and amount of the game, it is left out");
                    continue;
                }
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
            }
            return list.ToArray();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterPrefabs
        {
            /// <summary>
            /// Runs before the original Awake, so the prefabs are already in its list when the
            /// scene processes it.
            /// </summary>
            private static void Prefix(ZNetScene __instance)
            {
                if (!Ensure(__instance.m_prefabs))
                {
                    TeleportPlugin.Log.LogError("teleport spells: a vanilla prefab it copies was not found, the staff and the totem are off");
                    return;
                }
                TeleportPlugin.Host.AddPrefabs(__instance, Prefabs);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class OnItems
        {
            /// <summary>
            /// Both database hooks call Register, which skips a database that has no items yet.
            /// </summary>
            private static void Postfix(ObjectDB __instance) => Staff.Register(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class OnCopiedItems
        {
            private static void Postfix(ObjectDB __instance) => Staff.Register(__instance);
        }
    }
}
