/*
 * Runs one teleport cast at a time for the local player, with all of its state held in static
 * fields. Use checks the staff and the world rules, then starts a cast to the player's own totem
 * or opens the point picker. Begin records the start position, the costs and the target, and sets
 * active. Tick must be called repeatedly while a cast is active. On each call it checks the
 * conditions that break the cast and drains the share of cost earned since the last call. When the
 * time is up it calls Finish, which teleports the player, wears the staff and updates the totem.
 * Stop and Break end the cast early.
 */
using UnityEngine;

namespace Belvodex.Teleport
{
    // Holding the staff. Health and stamina drain over the cast; movement, a
    // hit or the staff leaving the hands break the spell, and a finished
    // teleport wears the staff's durability.
    public static class Cast
    {
        /// <summary>
        /// The distance in world units the player may drift from the cast's start before the cast
        /// breaks.
        /// </summary>
        private const float MoveTolerance = 0.3f;
        /// <summary>
        /// The cast never drains health below this value, so paying its cost alone cannot kill the
        /// player.
        /// </summary>
        private const float HealthFloor = 1f;
        /// <summary>
        /// A health drop between ticks of up to this amount is not counted as a hit.
        /// </summary>
        private const float DamageTolerance = 0.05f;

        // The animator flag held for the length of the cast
        private const string Pose = "staff_charging";

        private static bool active;
        private static bool home;
        private static float started;
        private static float seconds;
        private static float healthTotal;
        private static float staminaTotal;
        /// <summary>
        /// The fraction of the cast already paid for, from 0 to 1, so that each tick charges only
        /// the new part.
        /// </summary>
        private static float drained;
        /// <summary>
        /// Health after the cast's own drain. Comparing against this value keeps the cast's own
        /// cost from looking like damage.
        /// </summary>
        private static float lastHealth;
        private static Vector3 from;
        private static float yaw;
        private static Vector3 target;
        private static Quaternion facing;
        private static ItemDrop.ItemData staff;
        private static string goal;

        public static bool Active => active;

        public static void Use(Player player, ItemDrop.ItemData item)
        {
            // A cast already running, or the point picker being open or waiting, blocks a new
            // cast.
            if (active || Pick.IsOpen || Pick.Waiting) return;

            if (item.m_durability <= 0f)
            {
                player.Message(MessageHud.MessageType.Center,
                    "The Staff of Passage is worn out, repair it at a Galdr table");
                return;
            }
            if (!Allowed(player, true)) return;

            // The player's own totem is used when there is one; otherwise the player is asked to
            // choose a point.
            if (Totem.Mine(out Vector3 spot, out Quaternion turn))
                Begin(spot, turn, true, "Passage Totem");
            else
                Pick.Ask();
        }

        public static void Begin(Vector3 to, Quaternion turn, bool toTotem, string name)
        {
            var player = Player.m_localPlayer;
            ItemDrop.ItemData item = player != null ? player.GetCurrentWeapon() : null;
            // The cast is checked again here, because the held item must still be a staff and the
            // world rules and costs must still pass.
            if (!Staff.Is(item) || !Allowed(player, true)) return;

            Settings.Values values = Settings.Current;
            seconds = values.CastSeconds;
            // Costs are percentages of the maximum. For example, max health 200 with HealthCost 10
            // gives 20 health, spread over the cast.
            healthTotal = player.GetMaxHealth() * values.HealthCost / 100f;
            staminaTotal = player.GetMaxStamina() * values.StaminaCost / 100f;
            drained = 0f;
            from = player.transform.position;
            yaw = player.transform.rotation.eulerAngles.y;
            target = to;
            facing = turn;
            home = toTotem;
            staff = item;
            goal = name;
            started = Time.time;
            lastHealth = player.GetHealth();
            active = true;

            player.m_zanim.SetBool(Pose, true);
            Look.StartLocal(player, seconds);
            player.Message(MessageHud.MessageType.TopLeft, "Casting to " + name + ", stand still");

            TeleportPlugin.Log.LogInfo(
                $"teleport spells: cast to {name} at {to} began, {seconds} s, " +
                $"health {healthTotal:0.#} of {player.GetMaxHealth():0.#}, " +
                $"stamina {staminaTotal:0.#} of {player.GetMaxStamina():0.#}");
        }

        public static void Tick()
        {
            if (!active) return;

            var player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                Stop("the player is gone");
                return;
            }
            // The held item is compared by reference to the item captured in Begin, so switching
            // to any other item breaks the cast.
            if (player.GetCurrentWeapon() != staff)
            {
                Break(player, "the staff left the hands");
                return;
            }
            // Turning is allowed, stepping is movement enough to break it.
            if (Vector3.Distance(player.transform.position, from) > MoveTolerance ||
                player.m_moveDir.sqrMagnitude > 0.01f)
            {
                Break(player, "you moved");
                return;
            }
            // For example, if lastHealth is 150, health at 149.9 breaks the cast, while 149.96
            // does not.
            if (player.GetHealth() < lastHealth - DamageTolerance)
            {
                Break(player, "you took damage");
                return;
            }

            float fraction = Mathf.Clamp01((Time.time - started) / seconds);
            // For example, with seconds 4 and a tick at 1.0 s after the start, fraction is 0.25.
            // If drained was 0.2, step is 0.05, which drains 1 of 20 health. The steps add up to
            // the full totals once fraction reaches 1.
            float step = fraction - drained;
            drained = fraction;

            // When the floor applies, the cast takes less health than its total.
            player.SetHealth(Mathf.Max(HealthFloor,
                player.GetHealth() - step * healthTotal));
            player.UseStamina(step * staminaTotal);
            lastHealth = player.GetHealth();

            // By the time Finish runs, the whole cost has been paid.
            if (fraction >= 1f) Finish(player);
        }

        public static void Stop(string why)
        {
            // Calling Stop when no cast is active does nothing.
            if (!active) return;
            active = false;

            var player = Player.m_localPlayer;
            if (player != null)
            {
                player.m_zanim.SetBool(Pose, false);
                Look.StopLocal(player, false);
            }
            TeleportPlugin.Log.LogInfo(
                $"teleport spells: cast to {goal} stopped, {why}, {drained * 100f:0}% drained");
        }

        private static void Break(Player player, string why)
        {
            Stop(why);
            player.Message(MessageHud.MessageType.Center, "The cast broke, " + why);
        }

        private static void Finish(Player player)
        {
            // Active is cleared before teleporting, so Tick ignores the cast from here on.
            active = false;
            player.m_zanim.SetBool(Pose, false);

            // Costs are not checked again because they have already been paid. If the world rules
            // now block the teleport, or TeleportTo returns false, the health and stamina are
            // still spent but the staff keeps its durability.
            if (!Allowed(player, false) || !player.TeleportTo(target, facing, true))
            {
                Look.StopLocal(player, false);
                TeleportPlugin.Log.LogInfo("teleport spells: cast to " + goal + " ended with no teleport");
                return;
            }

            // Durability stops at 0, and Use refuses to cast with a staff at 0.
            staff.m_durability = Mathf.Max(0f, staff.m_durability - Settings.Current.DurabilityPerCast);
            // When the cast does not go to the totem, the position and yaw recorded in Begin are
            // passed to Totem.Place.
            if (home) Totem.ArriveHome();
            else Totem.Place(player, from, yaw);
            Look.StopLocal(player, true);
            Game.instance.IncrementPlayerStat(PlayerStatType.Teleports, 1f);

            TeleportPlugin.Log.LogInfo(
                $"teleport spells: cast to {goal} done, teleport to {target}, " +
                $"staff durability {staff.m_durability:0.#}");
        }

        // World rules and portability first, then the cost check
        private static bool Allowed(Player player, bool costs)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones != null && zones.GetGlobalKey(GlobalKeys.NoPortals))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return false;
            }
            // Boss portal rules block the cast only while a boss event is running or the active
            // bosses key holds a positive value.
            if (zones != null && zones.GetGlobalKey(GlobalKeys.NoBossPortals))
            {
                bool bossLive = RandEventSystem.instance != null &&
                                RandEventSystem.instance.GetBossEvent() != null;
                if (bossLive ||
                    (zones.GetGlobalKey(GlobalKeys.activeBosses, out float bossTime) && bossTime > 0f))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                    return false;
                }
            }
            if (!player.IsTeleportable())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return false;
            }
            // Finish passes false here, so only the world rules are checked at arrival.
            if (!costs) return true;

            Settings.Values values = Settings.Current;
            // Health must be strictly greater than the cost. For example, with max health 200 and
            // a cost of 10%, health of exactly 20 is refused.
            if (player.GetHealth() <= player.GetMaxHealth() * values.HealthCost / 100f)
            {
                player.Message(MessageHud.MessageType.Center,
                    $"You need more than {values.HealthCost:0.#}% of your health to cast");
                return false;
            }
            if (player.GetStamina() < player.GetMaxStamina() * values.StaminaCost / 100f)
            {
                if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                return false;
            }
            // Teleporting, being attached or attacking refuses the cast without any message.
            if (player.IsTeleporting() || player.IsAttached() || player.InAttack()) return false;
            return true;
        }
    }
}
