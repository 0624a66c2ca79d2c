/*
 * Runs the map pick. Ask requests the connected portals through Net. Open keeps those in explored
 * land, switches to the large map and adds a pin for each one. A click or a controller press near
 * a pin closes the pick and hands that portal's landing to Cast.Begin. While the pick is open,
 * Tick (called each frame by Session) fades the player markers and the bf_ map layers, and a
 * Harmony patch on UpdatePins makes the map draw only the pick's pins. The shared lists shown,
 * portalPins and faded hold this state, and Close empties them as soon as the large map closes.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex.Teleport
{
    /// <summary>
    /// The map pick after a cast: the server names the connected portals of the world and the large map shows only
    /// those in the explored land; a click on one starts the cast towards it.
    /// </summary>
    public static class Pick
    {
        /// <summary>What a connected portal is, and where stepping into it puts the player.</summary>
        public sealed class Spot
        {
            public ZDOID Id;
            public Vector3 Position;
            public Quaternion Rotation;
            public string Name;
            /// <summary>
            /// Distance in front of the portal at which the player lands. For example, Position
            /// (10,0,10) with a rotation facing +z and Exit 1 gives a Landing of (10,1,11).
            /// </summary>
            public float Exit;

            /// <summary>Where the player stands after the cast: out in the direction the portal faces, one unit up.</summary>
            public Vector3 Landing => Position + Rotation * Vector3.forward * Exit + Vector3.up;
            public string Title => string.IsNullOrEmpty(Name) ? "Portal" : Name;
        }

        /// <summary>
        /// Each pick pin paired with the spot it stands for. The list is non-empty exactly while
        /// the pick is open, which is what IsOpen tests.
        /// </summary>
        private static readonly List<(Spot Spot, Minimap.PinData Pin)> shown = new List<(Spot, Minimap.PinData)>();
        /// <summary>
        /// The same pins as a bare list; OnlyPortals swaps it into Minimap.m_pins during
        /// UpdatePins.
        /// </summary>
        private static readonly List<Minimap.PinData> portalPins = new List<Minimap.PinData>();
        /// <summary>
        /// Every CanvasGroup set to alpha 0. If Owned, the group was added here and Close destroys
        /// it; otherwise Close restores its earlier Alpha.
        /// </summary>
        private static readonly List<(CanvasGroup Group, bool Owned, float Alpha)> faded = new List<(CanvasGroup, bool, float)>();
        /// <summary>
        /// After 10 seconds with no answer, a new ask is allowed.
        /// </summary>
        private const float AskWait = 10f;
        /// <summary>
        /// A value of -1 means no ask is pending.
        /// </summary>
        private static float askedAt = -1f;

        public static bool IsOpen => shown.Count > 0;

        /// <summary>True while the reply of the server is still underway, so the cast does not ask again.</summary>
        public static bool Waiting => askedAt >= 0f && Time.time - askedAt < AskWait;

        /// <summary>Asks the server which portals are connected and opens the map on them.</summary>
        public static void Ask()
        {
            // While a pick is open or an ask is pending, a repeated cast does nothing here.
            if (Waiting || IsOpen)
            {
                return;
            }

            askedAt = Time.time;
            Net.AskPortals();
        }

        public static void Open(List<Spot> spots)
        {
            // The ask is cleared first, so even an answer that opens nothing lets the next cast
            // ask again.
            askedAt = -1f;
            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            // The answer is dropped while the player or the map is missing, or while a cast is
            // already running.
            if (player == null || map == null || Cast.Active)
            {
                return;
            }

            // Only portals whose position is explored on the map are offered; for example, 5
            // connected portals with 2 of them explored give 2 pins.
            List<Spot> known = spots.Where(spot => map.IsExplored(spot.Position)).ToList();
            TeleportPlugin.Log.LogInfo($"teleport spells: {spots.Count} connected portals, {known.Count} of them in the explored land");
            if (known.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "No connected portal in the land you explored");
                return;
            }

            // Removes any earlier pick's pins and restores faded parts before the new pins are
            // added.
            Close();
            map.SetMapMode(Minimap.MapMode.Large);
            Sprite icon = Icon();
            foreach (Spot spot in known)
            {
                // The pin is added with PinType.None and the save flag false.
                Minimap.PinData pin = map.AddPin(spot.Position, Minimap.PinType.None, spot.Title, false, false);
                if (icon != null)
                {
                    // The wood portal's build icon replaces the pin's sprite when that prefab is
                    // found.
                    pin.m_icon = icon;
                }

                shown.Add((spot, pin));
                portalPins.Add(pin);
            }

            // Forces UpdatePins to run, and there OnlyPortals limits the drawn pins to these.
            map.m_pinUpdateRequired = true;
            player.Message(MessageHud.MessageType.TopLeft, "Pick a portal on the map");
        }

        /// <summary>Keeps the rest of the map hidden while the pick is open, and closes the pick when the large map closes.</summary>
        public static void Tick()
        {
            if (!IsOpen)
            {
                return;
            }

            Minimap map = Minimap.instance;
            // Leaving the large map in any way closes the pick, so its pins never stay on the
            // small map.
            if (map == null || map.m_mode != Minimap.MapMode.Large)
            {
                Close();
                return;
            }

            // Fading every frame also catches layers created after the pick opened; Fade skips any
            // group it already recorded.
            Fade(map.m_largeMarker);
            Fade(map.m_largeShipMarker);
            FadeLayers(map.m_mapImageLarge.transform);
            FadeLayers(map.m_pinRootLarge);
        }

        /// <summary>Removes the pins of the pick and puts the map back the way it was.</summary>
        public static void Close()
        {
            Minimap map = Minimap.instance;
            if (map != null)
            {
                foreach ((Spot spot, Minimap.PinData pin) in shown)
                {
                    map.RemovePin(pin);
                }

                map.m_pinUpdateRequired = true;
            }

            shown.Clear();
            portalPins.Clear();
            // Null entries are skipped. Groups added here are destroyed, and groups that were
            // already present get their earlier alpha back.
            foreach ((CanvasGroup group, bool owned, float alpha) in faded)
            {
                if (group == null)
                {
                    continue;
                }

                if (owned)
                {
                    UnityEngine.Object.Destroy(group);
                }
                else
                {
                    group.alpha = alpha;
                }
            }

            faded.Clear();
        }

        private static void FadeLayers(Transform parent)
        {
            if (parent == null)
            {
                return;
            }

            foreach (Transform child in parent)
            {
                // Only children whose name starts with bf_ are hidden; the other layers under the
                // map image and the pin root stay visible.
                if (child.name.StartsWith("bf_"))
                {
                    Fade(child);
                }
            }
        }

        private static void Fade(Component part)
        {
            if (part == null)
            {
                return;
            }

            CanvasGroup group = part.GetComponent<CanvasGroup>();
            // A group already recorded is not faded again, because a second record would save 0 as
            // the alpha to restore.
            if (group != null && faded.Any(f => f.Group == group))
            {
                return;
            }

            bool owned = group == null;
            if (owned)
            {
                group = part.gameObject.AddComponent<CanvasGroup>();
            }

            faded.Add((group, owned, group.alpha));
            group.alpha = 0f;
        }

        private static Sprite Icon()
        {
            // Uses the Piece icon of the portal_wood prefab. A null result leaves the pins with
            // their default sprite.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("portal_wood") : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        /// <summary>
        /// Takes the shown portal nearest to the clicked point, if it lies within the map's pin radius, closes the pick
        /// and starts the cast towards it.
        /// </summary>
        private static void PickAt(Minimap map, Vector3 world)
        {
            // Ranks the shown spots by distance on the ground plane. With no spots, FirstOrDefault
            // gives a default tuple whose Spot is null.
            float radius = map.PinInteractRadius;
            (Spot Spot, Minimap.PinData Pin) picked = shown
                .OrderBy(s => Flat(s.Spot.Position - world))
                .FirstOrDefault();
            // A click beyond the radius from the nearest portal does nothing and the pick stays
            // open. For example, with a radius of 5 and the nearest pin 7 away, nothing happens.
            if (picked.Spot == null || Flat(picked.Spot.Position - world) > radius)
            {
                return;
            }

            // The pick closes and the map returns to small before the cast starts towards the
            // portal's landing, facing the portal's rotation.
            Spot spot = picked.Spot;
            Close();
            map.SetMapMode(Minimap.MapMode.Small);
            Cast.Begin(spot.Landing, spot.Rotation, false, spot.Title);
        }

        /// <summary>
        /// Measures horizontal distance only; height is dropped, so a click on the flat map matches
        /// a portal at any height.
        /// </summary>
        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// While the pick is open on the large map, the markers of every other pin are destroyed and the map updates
        /// only the portal pins of the pick; the full pin list is put back afterwards.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        private static class OnlyPortals
        {
            /// <summary>
            /// Holds the map's full pin list while the swap is in place, and is null otherwise.
            /// </summary>
            private static List<Minimap.PinData> all;

            private static void Prefix(Minimap __instance)
            {
                if (!Pick.IsOpen || __instance.m_mode != Minimap.MapMode.Large)
                {
                    return;
                }

                // Markers of every other pin are destroyed so they leave the screen, and the list
                // is then replaced so UpdatePins handles only the pick's pins.
                all = __instance.m_pins;
                foreach (Minimap.PinData pin in all)
                {
                    if (!Pick.portalPins.Contains(pin))
                    {
                        __instance.DestroyPinMarker(pin);
                    }
                }

                __instance.m_pins = Pick.portalPins;
            }

            /// <summary>
            /// A Finalizer runs even when UpdatePins throws, so after a swap the full list is put
            /// back and no pin drops out of the map.
            /// </summary>
            private static void Finalizer(Minimap __instance)
            {
                if (all != null)
                {
                    __instance.m_pins = all;
                    all = null;
                }
            }
        }

        /// <summary>The click: it belongs to the pick while the pick is open.</summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
        private static class Click
        {
            /// <summary>
            /// Returning false skips the map's own left click, so no pin gets placed; the pointer's
            /// screen point becomes a world point for PickAt.
            /// </summary>
            private static bool Prefix(Minimap __instance)
            {
                if (!IsOpen)
                {
                    return true;
                }

                PickAt(__instance, __instance.ScreenToWorldPoint(ZInput.pointerPosition));
                return false;
            }
        }

        /// <summary>The stick and A pick on a controller, from the middle of the map.</summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateMap))]
        private static class Pad
        {
            private static bool Prefix(Minimap __instance)
            {
                // Only the release of a controller's A button on the open large map is taken.
                // Mouse input and every other frame run the map's own update.
                if (!IsOpen || __instance.m_mode != Minimap.MapMode.Large || ZInput.IsMouseActive() || !ZInput.GetButtonUp("JoyButtonA"))
                {
                    return true;
                }

                // On a controller the point picked is the centre of the screen, and the map's own
                // update is skipped for that frame.
                Vector3 where = __instance.ScreenToWorldPoint(new Vector3(Screen.width / 2, Screen.height / 2, 0f));
                PickAt(__instance, where);
                return false;
            }
        }
    }
}
