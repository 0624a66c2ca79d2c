/*
 * A Harmony postfix on Game.Start starts the network part for each new game. The Session it
 * creates then ticks every part once a frame, with Net first.
 */
using UnityEngine;

namespace Belvodex.Teleport
{
    /// <summary>Starts the network part whenever a game starts.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class StartOnGame
    {
        private static void Postfix() => Net.Start();
    }

    /// <summary>Drives every part of the mod once a frame while a game runs.</summary>
    public class Session : MonoBehaviour
    {
        private void Update()
        {
            Net.Tick();
            Pick.Tick();
            Cast.Tick();
            Look.Tick();
            Totem.Tick();
        }
    }
}
