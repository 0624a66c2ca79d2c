/*
 * Checks loading and settings through the shared Play driver: the load log captured once per run,
 * the config file written on a fresh start, how edited values are bounded or refused, how packed
 * settings round-trip, and how the host finds and lists asset files. Each test calls Play.Start
 * first, which rewrites or deletes the config and reloads the module, so no test depends on
 * settings another one left.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Belvodex.Teleport;
using Xunit;

public class LoadTests
{
    [Fact]
    public void Loading_writes_the_settings_at_their_defaults_and_logs_ready()
    {
        // LoadLog is captured once, in Play's static constructor, so this holds whatever the test
        // order; the version suffix may be any eight lowercase hex digits.
        Assert.Matches(@"\[Info   :Teleport Spells\] teleport spells ready, version 0\.1\.0-[0-9a-f]{8}\r?\n", Play.LoadLog);
        // With no settings, Start deletes the config before reloading, so the file read next holds
        // only what the module writes back at its defaults.
        Play.Start();
        string text = File.ReadAllText(Play.Config);
        // Only lines of the form "key = value" match; comment lines start with '#' and section
        // headers with '[', so neither is taken as a key.
        var keys = Regex.Matches(text, @"^(\w+) = (.*)$", RegexOptions.Multiline).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        // Keys are sorted ordinally, so this checks that exactly these seven keys exist with these
        // values, whatever their order in the file.
        Assert.Equal(new[] { ("Durability", "200"), ("DurabilityPerCast", "1"), ("GaldrTableLevel", "1"), ("HealthPercent", "50"),
            ("Recipe", "YggdrasilWood:20,BlackCore:2,Eitr:16"), ("Seconds", "10"), ("StaminaPercent", "80") },
            keys.Select(k => (k.Key, k.Value)).OrderBy(k => k.Key, StringComparer.Ordinal));
        // Fixes the layout of one entry: description, setting type, default, then the key itself,
        // each ended by a bare newline.
        Assert.Contains("## How long a cast takes, 1 to 60 seconds.\n# Setting type: Single\n# Default value: 10\nSeconds = 10", text);
    }

    [Fact]
    public void Edited_values_are_in_force_bounded_and_bad_packed_settings_are_refused()
    {
        // Seconds is above the 1 to 60 range, HealthPercent is below zero, Durability is not a
        // number, and GaldrTableLevel 3 is a valid value.
        Play.Start(settings: "[Cast]\nSeconds = 120\nHealthPercent = -5\n[Staff]\nGaldrTableLevel = 3\nDurability = abc\n");
        Settings.Values now = Settings.Current;
        // Traced: 120 clamps to 60, -5 clamps to 0, "abc" falls back to the default 200, and
        // StaminaPercent, which is not written, stays at 80.
        Assert.Equal((60f, 0f, 3, 200f, 80f), (now.CastSeconds, now.HealthCost, now.StationLevel, now.Durability, now.StaminaCost));
        // Clamping applies only to the value in force; the file keeps what was written.
        Assert.Contains("Seconds = 120", File.ReadAllText(Play.Config));

        // Fields not set in the initializer come back at their defaults, as HealthCost comes back
        // as 50.
        Settings.Values back = Settings.Values.Unpack(new Settings.Values { CastSeconds = 3.5f, Recipe = "Eitr:1" }.Pack());
        Assert.Equal((3.5f, "Eitr:1", 50f), (back.CastSeconds, back.Recipe, back.HealthCost));
        // A packed string has seven '|' fields, with the cast seconds third; unpacking clamps 120
        // to 60, just as reading the file does.
        Assert.Equal(60f, Settings.Values.Unpack("a|1|120|50|80|200|1").CastSeconds);
        // Six fields, and eight on the next line, both give null, so the count must be exactly
        // seven.
        Assert.Null(Settings.Values.Unpack("a|1|10|50|80|200"));
        Assert.Null(Settings.Values.Unpack("a|1|10|50|80|200|1|2"));
        // A second field that is not an integer is refused.
        Assert.Null(Settings.Values.Unpack("a|one|10|50|80|200|1"));
        // A comma decimal such as "2,5" is refused rather than read as two and a half.
        Assert.Null(Settings.Values.Unpack("a|1|10|50|80|2,5|1"));
    }

    [Fact]
    public void The_mods_files_by_path_then_by_bare_name_and_sorted_listings()
    {
        Play.Start();
        var host = TeleportPlugin.Host;
        // The relative path is resolved under the module's folder with the platform's separator.
        Assert.EndsWith(Path.Combine("models", "passage_staff.json"), host.AssetPath("models/passage_staff.json"));
        // The file sits directly beside the binaries but is requested as assets/deep/loose.txt, so
        // it is found only by its bare name once the full path misses.
        string loose = Path.Combine(AppContext.BaseDirectory, "loose.txt");
        File.WriteAllText(loose, "here");
        try { Assert.Equal("here", System.Text.Encoding.UTF8.GetString(host.ReadAsset("assets/deep/loose.txt"))); }
        finally { File.Delete(loose); }

        // When neither the path nor the bare name exists, the exception's message names the
        // relative path.
        var missing = Assert.Throws<FileNotFoundException>(() => host.ReadAsset("models/none.json"));
        Assert.Contains("has no models/none.json next to its dll", missing.Message);
        // The listing is sorted ordinally and gives paths relative to the module's folder, using
        // forward slashes.
        Assert.Equal(new[] { "textures/crystal_glow_color.png", "textures/crystal_glow_metal.png", "textures/crystal_glow_normal.png",
            "textures/wood_color.png", "textures/wood_metal.png", "textures/wood_normal.png" }, host.Assets("textures"));
        // A folder that does not exist gives an empty listing, not an exception.
        Assert.Empty(host.Assets("nothing"));
    }
}
