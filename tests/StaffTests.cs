/*
 * Plays the staff in a hosted world driven by Play: its recipe and how a reload reshapes it,
 * picking a connected portal on the large map, the cast and its costs, the totem left at the start
 * point and the cast back to it, refusals, broken casts, the cast effect, and the totem link kept
 * in the player's custom data. The tests rely on the world Play.Start brings up: three drawn
 * portal pins named Meadows, Black Forest and Swamp, with Meadows shown at offset (10, 10) from
 * the screen centre and landing the player at (10, 31, 11).
 */
using System.Linq;
using System.Text.RegularExpressions;
using Belvodex.Teleport;
using UnityEngine;
using Xunit;

public class StaffTests
{
    [Fact]
    public void The_staff_is_crafted_at_the_Galdr_table_for_the_recipe_setting_and_carried_staves_follow()
    {
        Player player = Play.Start();
        ObjectDB db = ObjectDB.instance;
        Recipe recipe = db.m_recipes.Single(r => r.m_item.name == Staff.PrefabName);
        // The GaldrTableLevel default of 1 becomes the recipe's minimum station level on
        // piece_magetable.
        Assert.Equal(("piece_magetable", 1), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
        // The Recipe setting is read in order, one "item:amount" entry per comma.
        Assert.Equal(new[] { ("YggdrasilWood", 20), ("BlackCore", 2), ("Eitr", 16) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        ItemDrop.ItemData carried = Play.Give(player);
        // The carried staff is worn down to 120 to see whether a reload reaches staves already
        // made.
        carried.m_durability = 120f;

        // Traced: Eitr:5 is kept, Nothing names no item, "x" is not a number, 0 is not a usable
        // amount and Wood has no amount, so four warnings are logged; spaces after the commas are
        // accepted.
        string log = Play.Capture(() => Play.Reload("[Staff]\nRecipe = Eitr:5, Nothing:3, BlackCore:x, BlackCore:0, Wood\nGaldrTableLevel = 4\nDurability = 90\n"));
        recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == Staff.PrefabName);
        Assert.Equal(new[] { ("Eitr", 5) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Equal(4, recipe.m_minStationLevel);
        Assert.Equal(4, Regex.Matches(log, "names no item and amount of the game, it is left out").Count);
        // A reload replaces the staff item rather than adding a second one.
        Assert.Single(ObjectDB.instance.m_items, i => i.name == Staff.PrefabName);
        // The carried staff, at 120, ends at 90 under the new Durability.
        Assert.Equal(90f, carried.m_durability);
        // The carried item shares the new prefab's shared data object, so its description and
        // stats follow the settings.
        Assert.Same(ObjectDB.instance.GetItemPrefab(Staff.PrefabName).GetComponent<ItemDrop>().m_itemData.m_shared, carried.m_shared);
        Assert.Contains("A cast takes 10 s", carried.m_shared.m_description);
    }

    [Fact]
    public void A_cast_picks_an_explored_connected_portal_on_the_map_and_lands_there()
    {
        Player player = Play.Start();
        ItemDrop.ItemData staff = Play.Give(player);
        // A pin that belongs to the player, added to check that the pick clears only its own pins.
        Minimap.instance.AddPin(new Vector3(5f, 0f, 5f), Minimap.PinType.Icon0, "Home", true, false);
        Play.Attack();
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Assert.Equal(new[] { "Meadows", "Black Forest", "Swamp" }, Play.DrawnPins);
        // A click 21 units to the right of the Meadows pin hits no portal, so the pick stays open.
        Play.Click(10f + 21f, 10f);
        Assert.True(Pick.IsOpen);
        // (12, 8) lies within two units on each axis of the Meadows pin at (10, 10), so it picks
        // Meadows and the default 10 s cast begins.
        Assert.Contains("began, 10 s", Play.Click(12f, 8f));
        Assert.False(Pick.IsOpen);
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        Assert.Equal("Home", Assert.Single(Minimap.instance.m_pins).m_name);

        // At the halfway point health and stamina sit between their start and end values, which
        // shows that the costs are drawn over the cast and not at its start.
        Play.Step(5f);
        Assert.InRange(player.GetHealth(), 70f, 80f);
        Assert.InRange(player.GetStamina(), 55f, 65f);
        Play.Step(5.05f);
        // Arrival lands at the Meadows portal; durability drops from 200 to 199 through
        // DurabilityPerCast, the teleport stat counts 1, and the totem stands where the cast
        // began.
        Assert.Equal(new Vector3(10f, 31f, 11f), player.transform.position);
        Assert.InRange(player.GetHealth(), 50f, 61f);
        Assert.Equal(199f, staff.m_durability);
        Assert.Equal(1f, Game.instance.m_playerStats[PlayerStatType.Teleports]);
        Assert.Equal(World.Spawn, Play.Root(Totem.PrefabName + "(Clone)").transform.position);
    }

    [Fact]
    public void The_pad_picks_at_the_maps_centre_and_closing_the_map_ends_the_pick()
    {
        Player player = Play.Start();
        Play.Give(player);
        Play.Attack();
        // While the pick is open, the large map's marker is hidden through a CanvasGroup with
        // alpha 0; switching the map to small ends the pick, clears its pins and removes that
        // CanvasGroup.
        Assert.Equal(0f, Minimap.instance.m_largeMarker.GetComponent<CanvasGroup>().alpha);
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        Play.Step();
        Assert.False(Pick.IsOpen);
        Assert.Empty(Minimap.instance.m_pins);
        Assert.Null(Minimap.instance.m_largeMarker.GetComponent<CanvasGroup>());

        Play.Attack();
        // With the mouse inactive, a release of JoyButtonA picks at the map's centre, which here
        // selects Meadows.
        ZInput.mouseActive = false;
        ZInput.up.Add("JoyButtonA");
        Assert.Contains("cast to Meadows at (10.00, 31.00, 11.00) began", Play.Capture(() => Play.Step()));
        // ZInput state is static, so mouse input is set back on for the tests that follow.
        ZInput.mouseActive = true;
    }

    [Fact]
    public void The_next_cast_goes_back_to_the_totem_which_is_then_taken_down()
    {
        Player player = Play.Start();
        Play.CastToMeadows(player);
        Play.Step(10.05f);
        Play.Step(8f);
        // With a totem standing, Attack casts straight back to it without opening a pick; the
        // landing point is 1.2 in front of the totem and 1 above it.
        Assert.Contains("cast to Passage Totem at (0.00, 31.00, 1.20) began", Play.Attack());
        Assert.False(Pick.IsOpen);
        // The 11 s step covers the 10 s cast; on arrival the totem is taken down, its link is
        // cleared and the teleport stat reaches 2.
        string log = Play.Capture(() => Play.Step(11f));
        Assert.Equal(new Vector3(0f, 31f, 1.2f), player.transform.position);
        Assert.Contains("taken down, its player is back", log);
        Assert.Null(Play.Root(Totem.PrefabName + "(Clone)"));
        Assert.False(Totem.Mine(out _, out _));
        Assert.Equal(2f, Game.instance.m_playerStats[PlayerStatType.Teleports]);
    }

    [Theory]
    [InlineData("worn", "The Staff of Passage is worn out, repair it at a Galdr table")]
    [InlineData("NoPortals", "$msg_blocked")]
    [InlineData("boss key", "$msg_blockedbyboss")]
    [InlineData("boss event", "$msg_blockedbyboss")]
    [InlineData("health", "You need more than 50% of your health to cast")]
    [InlineData("stamina", "[Hud] the stamina bar flashes")]
    [InlineData("load", "$msg_noteleport")]
    [InlineData("busy", "")]
    [InlineData("attack2", "")]
    public void Casts_are_refused_by_the_staff_the_world_and_the_player(string why, string message)
    {
        // Each case sets one condition before Attack; none of them may open a pick or start a
        // cast, and the map stays small.
        Player player = Play.Start();
        ItemDrop.ItemData staff = Play.Give(player);
        switch (why)
        {
            case "worn": staff.m_durability = 0f; break;
            case "NoPortals": ZoneSystem.instance.SetGlobalKey("NoPortals"); break;
            // NoBossPortals alone does not refuse a cast; together with a nonzero activeBosses key
            // or a running boss event it gives the boss message.
            case "boss key": ZoneSystem.instance.SetGlobalKey("NoBossPortals"); ZoneSystem.instance.SetGlobalKey("activeBosses", "1"); break;
            case "boss event": ZoneSystem.instance.SetGlobalKey("NoBossPortals"); RandEventSystem.instance.m_bossEvent = "boss_eikthyr"; break;
            case "health": player.SetHealth(50f); break;
            case "stamina": player.UseStamina(21f); break;
            // Carrying an item marked as not teleportable refuses the cast.
            case "load": player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("BlackCore")).m_shared.m_teleportable = false; break;
            // A teleport already under way leaves the player busy; this case and the secondary
            // attack refuse with no centre message.
            case "busy": player.TeleportTo(player.transform.position, Quaternion.identity, false); break;
        }
        string said = Play.Attack(why == "attack2");
        Assert.False(Pick.IsOpen || Cast.Active);
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        if (message.Length > 0) Assert.Contains(message, said);
        else Assert.DoesNotContain("[Center]", said);
    }

    [Fact]
    public void A_boss_portal_key_alone_lets_the_cast_start()
    {
        Play.Give(Play.Start());
        ZoneSystem.instance.SetGlobalKey("NoBossPortals");
        ZoneSystem.instance.SetGlobalKey("activeBosses", "0");
        Play.Attack();
        Assert.True(Pick.IsOpen);
    }

    [Theory]
    [InlineData("move", "The cast broke, you moved")]
    [InlineData("hit", "The cast broke, you took damage")]
    [InlineData("unequip", "The cast broke, the staff left the hands")]
    [InlineData("NoPortals", "ended with no teleport")]
    public void Moving_damage_or_unequipping_break_the_cast_and_world_rules_stop_the_arrival(string what, string message)
    {
        Player player = Play.Start();
        // Each case starts from a Meadows cast that has run for 2 s.
        ItemDrop.ItemData staff = Play.CastToMeadows(player);
        Play.Step(2f);
        switch (what)
        {
            case "move": ZInput.move = new Vector3(0.5f, 0f, 0f); break;
            case "hit": player.Damage(1f); break;
            case "unequip": player.UnequipItem(staff); break;
            // 2 s plus 7.9 s brings the cast to 9.9 s, so the 0.2 s step below crosses the 10 s
            // arrival with NoPortals now set.
            case "NoPortals": ZoneSystem.instance.SetGlobalKey("NoPortals"); Play.Step(7.9f); break;
        }
        string said = Play.Capture(() => Play.Step(0.2f));
        Assert.False(Cast.Active);
        Assert.Contains(message, said);
        // Durability stays at 200, because only a cast that arrives wears the staff.
        Assert.Equal(200f, staff.m_durability);
        Play.Step(1f);
        // One second later both the effect and the totem are gone, since a cast that does not
        // arrive places no totem.
        Assert.Null(Play.Root("TeleportCast"));
        Assert.Null(Play.Root(Totem.PrefabName + "(Clone)"));
    }

    [Fact]
    public void The_totem_has_its_pin_hover_and_name_plate()
    {
        Player player = Play.Start();
        Play.CastToMeadows(player);
        Play.Step(10.2f);
        GameObject totem = Play.Root(Totem.PrefabName + "(Clone)");
        Minimap.PinData pin = Minimap.instance.m_pins.Single(p => p.m_name == Totem.Name);
        // The totem's pin sits at the spawn point, where it stands, with the passage_totem icon.
        Assert.Equal((World.Spawn, "passage_totem"), (pin.m_pos, pin.m_icon.name));
        // Clearing the local player for a few frames and then restoring it must not add a second
        // totem pin.
        Player.m_localPlayer = null;
        Play.Step(0.1f);
        Player.m_localPlayer = player;
        Play.Step(0.1f);
        Assert.Single(Minimap.instance.m_pins, p => p.m_name == Totem.Name);
        Assert.Equal("Passage Totem\nYour way back, cast the Staff of Passage to return", totem.GetComponent<Hoverable>().GetHoverText());
        TMPro.TMP_Text plate = totem.GetComponentInChildren<TMPro.TMP_Text>();
        Assert.Equal("Ragna", plate.text);
        // The name plate floats 2.35 above the totem's base, compared to three decimals.
        Assert.Equal(2.35f, plate.transform.position.y - totem.transform.position.y, 3);

        // With a different player id, the totem reads as someone else's and names its owner; once
        // the owner name stored on the object is blank, only the totem's name is shown.
        player.m_playerID = 7;
        Assert.Equal("Passage Totem\nThe way back of Ragna", totem.GetComponent<Hoverable>().GetHoverText());
        totem.GetComponent<ZNetView>().GetZDO().Set("bf_passage_owner_name".GetStableHashCode(), "");
        Assert.Equal("Passage Totem", totem.GetComponent<Hoverable>().GetHoverText());
    }

    [Fact]
    public void The_cast_effect_grows_with_its_light_and_sound_and_flashes_on_arrival()
    {
        Player player = Play.Start();
        Play.CastToMeadows(player);
        GameObject effect = Play.Root("TeleportCast");
        // The effect stands where the cast began, at the spawn point.
        Assert.Equal(World.Spawn, effect.transform.position);
        Light light = effect.GetComponentInChildren<Light>();
        float early = light.intensity;
        AudioSource[] voices = effect.GetComponentsInChildren<AudioSource>();
        Assert.Equal(2, voices.Length);
        Assert.All(voices, v => Assert.Equal(("cast", "SFX"), (v.clip.name, v.outputAudioMixerGroup.name)));
        Assert.Contains(voices, v => v.isPlaying);
        Play.Step(8f);
        // The light's intensity grows as the cast goes on.
        Assert.True(light.intensity > early + 1f);
        Play.Step(2.05f);
        Assert.False(Cast.Active);
        // Just after arrival, the light flashes above 3, and one second later the effect is
        // removed.
        Assert.True(light.intensity > 3f);
        Play.Step(1f);
        Assert.Null(Play.Root("TeleportCast"));
    }

    [Fact]
    public void A_dedicated_server_draws_no_cast()
    {
        Play.Start(World.Mode.Server);
        var caster = new GameObject("Player");
        caster.AddComponent<ZNetView>();
        // On a dedicated server, starting the local effect for a player creates no effect object.
        Look.StartLocal(caster.AddComponent<Player>(), 5f);
        Play.Step(1f);
        Assert.Null(Play.Root("TeleportCast"));
    }

    [Fact]
    public void A_reload_stops_the_cast_and_brings_every_part_back()
    {
        Player player = Play.Start();
        Play.CastToMeadows(player);
        Play.Step(10.2f);
        Play.Step(8f);
        Play.Attack();
        Assert.True(Cast.Active);
        // A reload in the middle of the cast back stops it with a log line; afterwards there is
        // still one root object, all four RPCs are registered, and there is one staff item, one
        // recipe, the totem prefab and one totem pin.
        Assert.Contains("stopped, the plugin unloads", Play.Capture(() => Play.Reload()));
        Assert.False(Cast.Active);
        Play.Step(1f);
        Assert.Null(Play.Root("TeleportCast"));
        Assert.Single(Engine.Roots, r => r.name == "TeleportSpells");
        foreach (string rpc in new[] { "teleport_settings_ask", "teleport_settings", "teleport_portals_ask", "teleport_portals" })
            Assert.Contains(rpc.GetStableHashCode(), ZRoutedRpc.instance.m_functions.Keys);
        Assert.Single(ObjectDB.instance.m_items, i => i != null && i.name == Staff.PrefabName);
        Assert.Single(ObjectDB.instance.m_recipes, r => r.m_item.name == Staff.PrefabName);
        Assert.NotNull(ZNetScene.instance.GetPrefab(Totem.PrefabName));
        Assert.Single(Minimap.instance.m_pins, p => p.m_name == Totem.Name);
        // The totem link outlives the reload, so the next Attack still casts to the totem.
        Assert.Contains("cast to Passage Totem", Play.Attack());
    }

    [Fact]
    public void A_pick_with_no_explored_portal_says_so()
    {
        Play.Give(Play.Start());
        // The only spot offered lies outside the explored land, so the pick refuses to open and
        // says why.
        string said = Play.Capture(() => Pick.Open(new() { new Pick.Spot { Name = "Far", Position = new Vector3(900f, 0f, 600f), Rotation = Quaternion.identity } }));
        Assert.Contains("No connected portal in the land you explored", said);
        Assert.False(Pick.IsOpen);
    }

    [Fact]
    public void A_totem_link_is_read_or_dropped_and_an_unloaded_totem_is_deleted_after_the_grace()
    {
        Player player = Play.Start();
        // The link holds six '|' fields: the totem object's two id parts, its x, y and z, then its
        // yaw. The landing is 1.2 in front of the totem and 1 above it; a yaw of 90 turns the
        // forward offset onto +x, giving (2.7, 21, -3).
        player.m_customData["bf_passage_totem"] = "5|12|1.5|20|-3|90";
        Assert.True(Totem.Mine(out Vector3 landing, out _));
        Assert.Equal(new Vector3(2.7f, 21f, -3f), landing);
        // With only five fields the link cannot be read, so it is logged and removed from the
        // custom data.
        player.m_customData["bf_passage_totem"] = "5|12|1.5|20|-3";
        Assert.Contains("cannot be read, it is dropped", Play.Capture(() => Assert.False(Totem.Mine(out _, out _))));
        Assert.False(player.m_customData.ContainsKey("bf_passage_totem"));

        // A saved totem object that never loads in the world; after ArriveHome it survives 14 s
        // and is deleted, together with the link, once the 15 s grace runs out.
        ZDO saved = ZDOMan.instance.CreateNewZDO(new Vector3(50f, 30f, 50f), Totem.PrefabName.GetStableHashCode());
        player.m_customData["bf_passage_totem"] = $"{saved.m_uid.UserID}|{saved.m_uid.ID}|50|30|50|0";
        Totem.ArriveHome();
        Play.Step(14f);
        Assert.NotNull(ZDOMan.instance.GetZDO(saved.m_uid));
        Assert.Contains("did not load in 15 s, its saved object was deleted", Play.Capture(() => Play.Step(1.5f)));
        Assert.Null(ZDOMan.instance.GetZDO(saved.m_uid));
        Assert.False(player.m_customData.ContainsKey("bf_passage_totem"));
    }
}
