/*
 * Makes the staff item by cloning the prefab named by Copy, stripping its looks and colliders, and
 * hanging a loaded model under a fresh attach point; the clone then gets its own shallow copy of
 * the item's shared data. Build runs through Things.Ensure and leaves the result in Item. Register
 * then pushes the settings into it and adds it, with one reused recipe, to whichever ObjectDB is
 * waking, and it may run many times. Apply keeps the prefab and every carried staff on one
 * SharedData object. A Harmony prefix takes over the local player's attacks while the staff is
 * held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belvodex.Hot;
using HarmonyLib;
using UnityEngine;

namespace Belvodex.Teleport
{
    public static class Staff
    {
        public const string PrefabName = "bf_passage_staff";
        public const string Name = "Staff of Passage";
        private const string Model = "passage_staff";
        private const string Copy = "StaffFireball";
        private const string Station = "piece_magetable";

        /// <summary>
        /// A quarter turn about X maps the mesh's local up axis onto the attach point's forward (Z)
        /// axis.
        /// </summary>
        private static readonly Quaternion AlongZ = Quaternion.Euler(90f, 0f, 0f);

        /// <summary>
        /// Created on the first Register that gets this far and then kept, so later calls update
        /// this recipe instead of adding another.
        /// </summary>
        private static Recipe recipe;
        public static GameObject Item { get; private set; }

        public static bool Is(ItemDrop.ItemData item)
        {
            // Matches on the shared name rather than the prefab, so a null slot is false and any
            // item whose m_name equals Name counts.
            return item != null && item.m_shared.m_name == Name;
        }

        public static bool Build(Dictionary<string, GameObject> byName, Material iron)
        {
            if (!byName.TryGetValue(Copy, out var donor))
            {
                // Without the donor nothing is built, and Ensure reports the failure.
                return false;
            }

            // The donor's attach pose is read before cloning because the clone's own attach
            // children are destroyed below and the new attach copies this pose.
            Transform donorHand = donor.transform.Find("attach");
            // With worldPositionStays false under the inactive holder, the copy is inactive in the
            // hierarchy, so its components are not woken as a live object.
            GameObject go = UnityEngine.Object.Instantiate(donor, Things.Holder, false);
            go.name = PrefabName;

            // The copy's own model and its colliders go; the new model brings its own.
            foreach (LODGroup lod in go.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Destroying a renderer's child object also destroys renderers further down it,
                // and those then compare equal to null in this list.
                if (renderer == null)
                {
                    continue;
                }
                // A renderer on the root loses only its component, because destroying go would
                // destroy the prefab itself.
                UnityEngine.Object.DestroyImmediate(renderer.gameObject == go ? renderer : renderer.gameObject);
            }
            foreach (Collider old in go.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(old);
            }

            // ToList takes a snapshot of the children, so destroying them doesn't alter the
            // sequence being walked.
            foreach (Transform child in go.transform.Cast<Transform>().Where(c => c.name == "attach").ToList())
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            var attach = new GameObject("attach") { layer = go.layer };
            attach.transform.SetParent(go.transform, false);
            // If the donor has no attach, the new one stays at the root's origin with no rotation
            // or scale change.
            if (donorHand != null)
            {
                attach.transform.localPosition = donorHand.localPosition;
                attach.transform.localRotation = donorHand.localRotation;
                attach.transform.localScale = donorHand.localScale;
            }

            Models.Model model = Models.Load(Model);

            var rod = new GameObject("staff") { layer = go.layer };
            rod.transform.SetParent(attach.transform, false);
            rod.transform.localRotation = AlongZ;
            rod.AddComponent<MeshFilter>().sharedMesh = model.mesh;
            // Things.For gives one material per slot name, so the staff and the totem share a
            // material wherever they name the same slot.
            rod.AddComponent<MeshRenderer>().sharedMaterials = model.slots.Select(slot => Things.For(slot, iron)).ToArray();

            var collider = rod.AddComponent<BoxCollider>();
            // The box is the mesh bounds in the rod's space; bounds centred at (0, 0.8, 0) with
            // size (0.1, 1.6, 0.1) give exactly that box.
            collider.center = model.mesh.bounds.center;
            collider.size = model.mesh.bounds.size;

            ItemDrop item = go.GetComponent<ItemDrop>();
            // MemberwiseClone makes a shallow copy, so the edits below leave the donor's
            // SharedData alone; reference fields stay shared until they are replaced.
            var shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(item.m_itemData.m_shared, null);
            shared.m_name = Name;

            shared.m_icons = new[] { Models.Icon(Model) };
            shared.m_maxStackSize = 1;
            // With quality capped at 1 and no durability per level, the maximum durability is
            // always the single setting value.
            shared.m_maxQuality = 1;
            shared.m_teleportable = true;
            shared.m_skillType = Skills.SkillType.None;

            shared.m_useDurability = true;
            shared.m_durabilityPerLevel = 0f;
            shared.m_useDurabilityDrain = 0f;
            shared.m_durabilityDrain = 0f;
            shared.m_canBeReparied = true;

            // default zeroes every damage type, so the staff deals no damage.
            shared.m_damages = default;
            shared.m_damagesPerLevel = default;

            shared.m_attackStatusEffect = null;
            // The shallow copy still points at the donor's attack object, so it is cloned before
            // its costs are zeroed.
            shared.m_attack = shared.m_attack.Clone();
            shared.m_attack.m_attackEitr = 0f;
            shared.m_attack.m_attackStamina = 0f;
            shared.m_attack.m_attackHealth = 0f;
            shared.m_attack.m_attackHealthPercentage = 0f;

            // Cloned as well, so this item doesn't share its secondary attack object with the
            // donor.
            shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();

            item.m_itemData.m_shared = shared;

            // Item must be set before Apply, which reads it.
            Item = go;
            Apply(Settings.Current);
            TeleportPlugin.Log.LogInfo($"{Name} built: {PrefabName}, {model.mesh.vertexCount} vertices, attach of {Copy} at {attach.transform.localPosition} turned {attach.transform.localEulerAngles}");
            return true;
        }

        private static void Apply(Settings.Values values)
        {
            ItemDrop item = Item.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            shared.m_maxDurability = values.Durability;
            // The "0.#" format drops a zero fraction, so 3 shows as "3" and 2.5 as "2.5".
            shared.m_description = $"Casts you to a connected portal you pick on the big map, or back to your Passage Totem. " +
                $"A cast takes {values.CastSeconds:0.#} s, {values.HealthCost:0.#}% of your health and {values.StaminaCost:0.#}% of your stamina. " +
                "Moving or any damage breaks it.";
            // The prefab itself starts at full durability.
            item.m_itemData.m_durability = values.Durability;

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Carried staves are pointed at the same SharedData and drop prefab, and their
            // durability is capped: 80 with a setting of 50 becomes 50, but with a setting of 200
            // it stays 80.
            foreach (ItemDrop.ItemData carried in player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == Name))
            {
                carried.m_shared = shared;
                carried.m_dropPrefab = Item;
                carried.m_durability = Mathf.Min(carried.m_durability, values.Durability);
            }
        }

        public static void Register(ObjectDB db)
        {
            // A database with no items is skipped entirely.
            if (db == null || db.m_items.Count == 0)
            {
                return;
            }

            // The hammer's build pieces are searched alongside the items, so the crafting station
            // piece can be found among them.
            PieceTable hammer = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            IEnumerable<GameObject> inGame = db.m_items.Concat(hammer != null ? hammer.m_pieces : Enumerable.Empty<GameObject>());
            IEnumerable<GameObject> onDisk = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : Enumerable.Empty<GameObject>();
            // Builds any missing prefab from these names; if a needed one is absent, registration
            // stops here.
            if (!Things.Ensure(inGame.Concat(onDisk)))
            {
                return;
            }
            if (ZNetScene.instance != null)
            {
                TeleportPlugin.Host.AddPrefabs(ZNetScene.instance, Things.Prefabs);
            }

            Settings.Values values = Settings.Current;
            Apply(values);

            // Contains checks the reference. Otherwise any same-named entry is removed first, so
            // only one staff entry exists, and the registers are then refreshed.
            if (!db.m_items.Contains(Item))
            {
                db.m_items.RemoveAll(go => go != null && go.name == Item.name);
                db.m_items.Add(Item);
                db.UpdateRegisters();
            }

            IEnumerable<GameObject> pieces = hammer != null ? hammer.m_pieces : Enumerable.Empty<GameObject>();
            IEnumerable<GameObject> scene = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : Enumerable.Empty<GameObject>();

            // This takes the first object named Station that carries a CraftingStation, searching
            // pieces before scene prefabs; if none is found, station stays null and the recipe has
            // no station.
            CraftingStation station = pieces.Concat(scene)
                .Where(p => p != null && p.name == Station)
                .Select(p => p.GetComponent<CraftingStation>()).FirstOrDefault(c => c != null);

            if (recipe == null)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + PrefabName;
                recipe.m_item = Item.GetComponent<ItemDrop>();
                recipe.m_amount = 1;
            }
            // These fields are rewritten on every call, so changed settings reach the existing
            // recipe.
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = values.StationLevel;
            // Costs drops invalid entries, so this array can be shorter than the setting or even
            // empty.
            recipe.m_resources = Things.Costs(db, values.Recipe);

            if (!db.m_recipes.Contains(recipe))
            {
                // A recipe with the same name but a different instance is removed, so only this
                // one stays registered.
                db.m_recipes.RemoveAll(r => r != null && r.name == recipe.name);
                db.m_recipes.Add(recipe);
            }
            TeleportPlugin.Log.LogInfo($"{Name} registered, station {(station != null ? station.name : "none")} level {values.StationLevel}, cost {string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}"))}");
        }

        public static void Unload()
        {
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                // The item and recipe leave the live database. The GameObject itself sits under
                // Things' holder and is destroyed along with it. Clearing the statics makes the
                // next Ensure and Register start over.
                if (Item != null && db.m_items.Remove(Item))
                {
                    db.UpdateRegisters();
                }
                if (recipe != null)
                {
                    db.m_recipes.Remove(recipe);
                }
            }
            recipe = null;
            Item = null;
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Attack
        {
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                // Only the local player holding the staff is intercepted; every other humanoid
                // attacks normally.
                if (!(__instance is Player caster) || caster != Player.m_localPlayer || !Is(caster.GetCurrentWeapon()))
                {
                    return true;
                }
                __result = false;
                if (!secondaryAttack)
                {
                    Cast.Use(caster, caster.GetCurrentWeapon());
                }
                // Returning false skips the game's StartAttack with a false result. A primary
                // attack casts, and a secondary attack does nothing.
                return false;
            }
        }
    }
}
