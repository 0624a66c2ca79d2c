/*
 * Keeps two copies of the settings: a local one that Load binds from a BepInEx config file, and
 * one received from the server through Net. Current returns the server's copy when one has arrived
 * and the local file otherwise, and both copies are clamped to their ranges. Values holds all
 * seven switches and packs them into text joined by a separator, in a fixed order that Unpack
 * reads back. Load must run before Local or Current is read, because the config entries are bound
 * only there. Forget drops the server's copy when a session ends.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Belvodex.Teleport
{
    /// <summary>
    /// Every switch of the mod: what the staff costs, at which Galdr table level, its durability, how long a cast
    /// takes and what it drains. The values come from the BepInEx file; on a client the server's copy, sent over the
    /// routed rpc, is the one in force once it arrives.
    /// </summary>
    public static class Settings
    {
        private const string FileName = "ralbevik.teleportspells.cfg";

        /// <summary>One ingredient per pair, its prefab name and how many of it.</summary>
        public const string DefaultRecipe = "YggdrasilWood:20,BlackCore:2,Eitr:16";
        /// <summary>
        /// Splits the packed text into seven parts. Recipes use commas and colons, so the default
        /// recipe stays a single part.
        /// </summary>
        private const char Separator = '|';

        private static ConfigEntry<string> recipe;
        private static ConfigEntry<int> stationLevel;
        private static ConfigEntry<float> castSeconds;
        private static ConfigEntry<float> healthCost;
        private static ConfigEntry<float> staminaCost;
        private static ConfigEntry<float> durability;
        private static ConfigEntry<float> durabilityPerCast;

        /// <summary>What the server says. Until the answer arrives and whenever the session has none, the local copy counts.</summary>
        private static Values fromServer;

        public static void Load()
        {
            // The second argument true saves the file at once, so a first run writes out the
            // defaults.
            ConfigFile config = new ConfigFile(Path.Combine(Paths.ConfigPath, FileName), true);
            // Defaults come from the field initialisers of Values, so a fresh file and a fresh
            // Values agree.
            Values defaults = new Values();
            recipe = config.Bind("Staff", "Recipe", defaults.Recipe,
                "What the Staff of Passage costs, items by their prefab name with the amount after a colon, like YggdrasilWood:20,BlackCore:2,Eitr:16.");
            stationLevel = config.Bind("Staff", "GaldrTableLevel", defaults.StationLevel,
                "The level of the Galdr table the staff needs, 1 to 5.");
            durability = config.Bind("Staff", "Durability", defaults.Durability,
                "How much use the staff takes before it needs a repair at the Galdr table.");
            durabilityPerCast = config.Bind("Staff", "DurabilityPerCast", defaults.DurabilityPerCast,
                "What a whole cast takes from the durability of the staff.");
            castSeconds = config.Bind("Cast", "Seconds", defaults.CastSeconds,
                "How long a cast takes, 1 to 60 seconds.");
            healthCost = config.Bind("Cast", "HealthPercent", defaults.HealthCost,
                "The part of the maximum health a whole cast drains, 0 to 95. A cast needs more health than this to start, so it never kills.");
            staminaCost = config.Bind("Cast", "StaminaPercent", defaults.StaminaCost,
                "The part of the maximum stamina a whole cast drains, 0 to 100. A cast needs at least this much stamina to start.");

            // A fresh load discards any server copy, so the file values count until a server
            // answers.
            fromServer = null;
            TeleportPlugin.Log.LogInfo($"teleport spells settings: {Local}");
        }

        /// <summary>What the local file holds, every value bounded.</summary>
        public static Values Local => new Values
            {
                Recipe = recipe.Value,
                StationLevel = stationLevel.Value,
                CastSeconds = castSeconds.Value,
                HealthCost = healthCost.Value,
                StaminaCost = staminaCost.Value,
                Durability = durability.Value,
                DurabilityPerCast = durabilityPerCast.Value,
            }.Clamped();

        /// <summary>The settings every rule asks, the server's when it answered.</summary>
        public static Values Current => fromServer ?? Local;

        /// <summary>
        /// Stored as given; Net passes only values that Unpack has already clamped.
        /// </summary>
        public static void FromServer(Values values)
        {
            fromServer = values;
            TeleportPlugin.Log.LogInfo($"teleport spells settings from the server: {values}");
        }

        /// <summary>Leaves the server's copy behind when the session ends.</summary>
        public static void Forget() => fromServer = null;

        /// <summary>Every switch in one package, packed as text for the routed rpc.</summary>
        public sealed class Values
        {
            public string Recipe = DefaultRecipe;
            /// <summary>
            /// Bounded to 1..5 by Clamped; a file value of 0 reads as 1.
            /// </summary>
            public int StationLevel = 1;
            public float CastSeconds = 10f;
            /// <summary>
            /// Percent of maximum health that a whole cast drains, capped at 95.
            /// </summary>
            public float HealthCost = 50f;
            /// <summary>
            /// Percent of maximum stamina that a whole cast drains, capped at 100.
            /// </summary>
            public float StaminaCost = 80f;
            public float Durability = 200f;
            /// <summary>
            /// May be 0, so a cast can take no durability at all.
            /// </summary>
            public float DurabilityPerCast = 1f;

            public string Pack()
            {
                CultureInfo c = CultureInfo.InvariantCulture;
                // Numbers are written in the invariant culture, so a locale with comma decimals on
                // either side still parses them. The order is recipe, level, seconds, health,
                // stamina, durability, per cast. The defaults pack as
                // YggdrasilWood:20,BlackCore:2,Eitr:16|1|10|50|80|200|1.
                return string.Join(Separator.ToString(), Recipe, StationLevel.ToString(c), CastSeconds.ToString(c), HealthCost.ToString(c), StaminaCost.ToString(c), Durability.ToString(c), DurabilityPerCast.ToString(c));
            }

            /// <summary>The package back, every value bounded; null when the text is not one.</summary>
            public static Values Unpack(string text)
            {
                string[] part = text.Split(Separator);
                CultureInfo c = CultureInfo.InvariantCulture;
                // Any count other than seven, or any number that fails to parse, rejects the whole
                // text. The recipe text itself is not checked here.
                if (part.Length != 7 || !int.TryParse(part[1], NumberStyles.Integer, c, out int level) || !float.TryParse(part[2], NumberStyles.Float, c, out float seconds) || !float.TryParse(part[3], NumberStyles.Float, c, out float health) || !float.TryParse(part[4], NumberStyles.Float, c, out float stamina) || !float.TryParse(part[5], NumberStyles.Float, c, out float maxDurability) || !float.TryParse(part[6], NumberStyles.Float, c, out float perCast))
                {
                    return null;
                }

                // Parsed values pass through Clamped just like the local ones, so a server's
                // HealthPercent of 120 arrives as 95 and a Seconds of 120 as 60.
                return new Values
                    {
                        Recipe = part[0],
                        StationLevel = level,
                        CastSeconds = seconds,
                        HealthCost = health,
                        StaminaCost = stamina,
                        Durability = maxDurability,
                        DurabilityPerCast = perCast,
                    }.Clamped();
            }

            /// <summary>Every value inside its range.</summary>
            public Values Clamped() => new Values
                {
                    Recipe = Recipe,
                    StationLevel = Mathf.Clamp(StationLevel, 1, 5),
                    CastSeconds = Mathf.Clamp(CastSeconds, 1f, 60f),
                    HealthCost = Mathf.Clamp(HealthCost, 0f, 95f),
                    StaminaCost = Mathf.Clamp(StaminaCost, 0f, 100f),
                    Durability = Mathf.Clamp(Durability, 1f, 10000f),
                    DurabilityPerCast = Mathf.Clamp(DurabilityPerCast, 0f, 10000f),
                };

            public override string ToString() => $"recipe {Recipe} at Galdr table level {StationLevel}, cast {CastSeconds} s, health {HealthCost}%, stamina {StaminaCost}%, durability {Durability}, {DurabilityPerCast} a cast";
        }
    }
}
