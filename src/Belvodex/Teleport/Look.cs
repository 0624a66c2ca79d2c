/*
 * Draws a teleport cast effect for every visible player from values stored on that player's ZDO.
 * StartLocal and StopLocal write the cast's end time, its length and the arrival time onto the
 * local player's ZDO. Each time Tick runs on a client that renders, it reads those values for each
 * player. It creates an Effect when a cast is first seen live, passes it a progress or flash
 * fraction, and destroys it when neither applies or the player is gone. Prepare must find a base
 * material before anything is drawn, and the generated textures, mesh, clip and mixer group are
 * shared by every Effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace Belvodex.Teleport
{
    // What casting a teleport looks like. The cast is not drawn from this client's own
    // actions but from two ZDO values on the casting player, the time the cast ends and
    // its length, so every client draws the same cast for every player it can see.
    public static class Look
    {
        const float FlashSeconds = 0.9f;
        /// <summary>
        /// Side length of the ground star in world units; the same value is also the sparks' top
        /// start speed.
        /// </summary>
        const float StarSize = 2.6f;
        /// <summary>
        /// Radius of the ring the columns stand on, and also the radius of the sparks' emitting
        /// cone.
        /// </summary>
        const float ColumnRing = 0.95f;
        const int Columns = 12;
        /// <summary>
        /// Full height of a column at the end of the cast, and the fixed height of the core.
        /// </summary>
        const float ColumnHeight = 3.2f;
        const string SoundName = "cast";

        // The cast clip is started again every SoundEvery seconds while the cast lasts,
        // and fades out over SoundFade seconds once it is over.
        const float SoundEvery = 2.5f;
        const float SoundFade = 0.3f;
        /// <summary>
        /// Starting volume of each voice; SoundReach is the distance at which the linear roll-off
        /// reaches silence.
        /// </summary>
        const float SoundVolume = 0.45f;
        const float SoundReach = 30f;

        /// <summary>
        /// Each key is a hash of its string, so every client reads the same ZDO field; UntilKey
        /// holds the network time in ticks when the cast ends, and SecondsKey holds the cast's
        /// length in seconds.
        /// </summary>
        static readonly int UntilKey = "bf_passage_until".GetStableHashCode();
        static readonly int SecondsKey = "bf_passage_seconds".GetStableHashCode();

        // Set when a cast ends with an arrival; clients show the flash for FlashSeconds
        // after this time.
        static readonly int FlashKey = "bf_passage_flash".GetStableHashCode();
        static readonly Color StarColor = new Color(0.45f, 0.5f, 1f);
        static readonly Color ColumnColor = new Color(0.75f, 0.85f, 1f);
        static readonly Color LightColor = new Color(0.45f, 0.55f, 1f);

        /// <summary>
        /// Base material that every effect material is cloned from; while it is null, Tick draws
        /// nothing.
        /// </summary>
        static Material particles;
        /// <summary>
        /// Generated on first use and shared by every effect; they are never destroyed here.
        /// </summary>
        static Texture2D star;
        static Texture2D fade;
        static Texture2D dot;
        static Mesh quad;

        // The sound goes through the mixer group of the cart's wheel sounds.
        static AudioMixerGroup mixer;
        static AudioClip clip;
        /// <summary>
        /// Set once loading the clip has failed, so loading is not tried again for each new effect.
        /// </summary>
        static bool clipFailed;

        /// <summary>
        /// Live effects keyed by the casting player's ZDO id; Tick adds and removes entries, and
        /// Clear empties it.
        /// </summary>
        static readonly Dictionary<ZDOID, Effect> effects = new Dictionary<ZDOID, Effect>();

        /// <summary>
        /// Takes prefabs by name. The mixer is looked up only while it is null, and the material
        /// search is skipped once a material is set, so repeated calls only fill in what is still
        /// missing.
        /// </summary>
        public static void Prepare(Dictionary<string, GameObject> byName)
        {
            if (mixer == null && byName.TryGetValue("Cart", out GameObject cart))
            {
                // Takes the first AudioSource found on any non-null wheel-loop object of the
                // cart's Vagon components, inactive children included.
                AudioSource source = cart.GetComponentsInChildren<Vagon>(true)
                    .SelectMany(v => v.m_wheelLoops)
                    .Where(z => z != null)
                    .Select(z => z.GetComponent<AudioSource>())
                    .FirstOrDefault(a => a != null);
                // If the cart has no such source, the mixer stays null and the voices play without
                // a mixer group.
                mixer = source != null ? source.outputAudioMixerGroup : null;
            }

            if (particles != null)
            {
                return;
            }

            // A vanilla additive particle material is borrowed, else any particle one; without
            // either, Sprites/Default is used, and failing that nothing is drawn.
            IEnumerable<Material> materials = new[] { "portal_wood", "vfx_Potion_eitr_minor", "fx_eikthyr_forwardshockwave" }
                .Where(byName.ContainsKey)
                .SelectMany(name => byName[name].GetComponentsInChildren<ParticleSystemRenderer>(true))
                .Select(r => r.sharedMaterial)
                .Where(m => m != null && m.shader != null);
            // The shader name check ignores case, so "Additive" and "additive" both match; the
            // query is lazy and runs again for the fallback.
            Material borrowed = materials.FirstOrDefault(m => m.shader.name.ToLowerInvariant().Contains("add"))
                ?? materials.FirstOrDefault(m => m.shader.name.ToLowerInvariant().Contains("particle"));
            if (borrowed != null)
            {
                // The borrowed material is never altered itself, because Copy clones it before any
                // texture or tint is set.
                particles = borrowed;
                TeleportPlugin.Log.LogInfo("teleport spells: the cast draws with " + borrowed.name + ", shader " + borrowed.shader.name);
            }
            else if (Shader.Find("Sprites/Default") is Shader plain)
            {
                particles = new Material(plain);
                TeleportPlugin.Log.LogWarning("teleport spells: no vanilla particle material found, the cast draws with Sprites/Default");
            }
            else
            {
                TeleportPlugin.Log.LogWarning("teleport spells: no material for the cast found, it shows no light");
            }
        }

        // Marks this player as casting for the given number of seconds.
        public static void StartLocal(Player player, float seconds)
        {
            // Writes only to the given player's own ZDO; with no network view, no ZDO or no ZNet,
            // the call does nothing.
            ZDO zdo = player.m_nview != null ? player.m_nview.GetZDO() : null;
            if (zdo == null || ZNet.instance == null)
            {
                return;
            }
            zdo.Set(SecondsKey, seconds);
            // The end is stored as an absolute ZNet time in ticks, so Tick measures progress
            // against ZNet's clock rather than against when the value arrived.
            zdo.Set(UntilKey, ZNet.instance.GetTime().AddSeconds(seconds).Ticks);
        }

        public static void StopLocal(Player player, bool flash)
        {
            ZDO zdo = player.m_nview != null ? player.m_nview.GetZDO() : null;
            if (zdo == null || ZNet.instance == null)
            {
                return;
            }
            // Zero puts the end in the past, so Tick leaves its cast branch on its next run.
            zdo.Set(UntilKey, 0L);
            if (flash)
            {
                // Only a stop with a flash records an arrival time; a plain stop makes Tick
                // destroy the effect and fade its sound.
                zdo.Set(FlashKey, ZNet.instance.GetTime().Ticks);
            }
        }

        // Every player is drawn from this client's copy of their ZDO: whether they are
        // casting and how far along the cast is.
        public static void Tick()
        {
            // Nothing is drawn on a dedicated server, before ZNet exists, or when Prepare found no
            // material.
            if (TeleportPlugin.Host.IsDedicatedServer || ZNet.instance == null || particles == null)
            {
                return;
            }
            long now = ZNet.instance.GetTime().Ticks;
            // Collects every player found in this run, so that effects of players no longer listed
            // can be dropped afterwards.
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            foreach (Player player in Player.GetAllPlayers())
            {
                ZDO zdo = player.m_nview != null ? player.m_nview.GetZDO() : null;
                if (zdo == null)
                {
                    continue;
                }
                ZDOID id = zdo.m_uid;
                seen.Add(id);
                long until = zdo.GetLong(UntilKey, 0L);
                // A missing length reads as 10 s, and anything under 0.1 s is raised to 0.1, so
                // the division below never uses zero.
                float seconds = Mathf.Max(0.1f, zdo.GetFloat(SecondsKey, 10f));
                long flashed = zdo.GetLong(FlashKey, 0L);
                effects.TryGetValue(id, out Effect effect);
                if (until > now)
                {
                    if (effect == null)
                    {
                        // The effect is placed where the player stands when the cast is first
                        // seen, and it is not moved afterwards.
                        effect = new Effect(player.transform.position);
                        effects[id] = effect;
                    }
                    // Progress is one minus the fraction of the cast still left: with a 10 s cast
                    // and 40,000,000 ticks (4 s) remaining, it is 1 - 4/10 = 0.6.
                    effect.Show(1f - (float)((until - now) / (double)TimeSpan.TicksPerSecond) / seconds, -1f);
                }
                else if (effect != null && flashed > 0 && (now - flashed) / (double)TimeSpan.TicksPerSecond < FlashSeconds)
                {
                    // A flash shows only for an effect that already exists, so a client that first
                    // sees the player after the cast has ended shows none; 0.45 s after arrival,
                    // flash is 0.45/0.9 = 0.5.
                    effect.Show(1f, (float)((now - flashed) / (double)TimeSpan.TicksPerSecond) / FlashSeconds);
                }
                else if (effect != null)
                {
                    // Reached once the cast is over and any flash has run out; a sound that is
                    // still audible fades out on its own.
                    effect.Destroy(true);
                    effects.Remove(id);
                }
            }
            // The keys are copied with ToList, because removing entries while enumerating the
            // dictionary's keys would throw.
            foreach (ZDOID id in effects.Keys.Where(id => !seen.Contains(id)).ToList())
            {
                effects[id].Destroy(true);
                effects.Remove(id);
            }
        }

        /// <summary>
        /// Destroys every effect at once, with no sound fade.
        /// </summary>
        public static void Clear()
        {
            foreach (Effect effect in effects.Values)
            {
                effect.Destroy(false);
            }
            effects.Clear();
        }

        static Material Copy(Texture2D texture)
        {
            // Each material is a separate clone, so tinting one leaves the others and the borrowed
            // material unchanged; queue 3100 sorts it after Unity's default transparent queue of
            // 3000.
            return new Material(particles) { mainTexture = texture, renderQueue = 3100 };
        }

        static AudioClip Clip()
        {
            // Returns the cached clip, or null once loading has failed.
            if (clip != null || clipFailed)
            {
                return clip;
            }
            try
            {
                // Any exception in this block sets clipFailed, so later calls return at once
                // instead of trying again.
                clip = Models.Sound(SoundName);
                TeleportPlugin.Log.LogInfo($"teleport spells: the cast sound is {clip.length:0.00} s, mixer {(mixer != null ? mixer.name : "none")}");
            }
            catch (Exception e)
            {
                clipFailed = true;
                TeleportPlugin.Log.LogWarning("teleport spells: the cast plays no sound, " + e.Message);
            }
            return clip;
        }

        static void Tint(Material material, Color color)
        {
            // Sets whichever of the two colour properties the shader has, or both if it has both.
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", color);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
        }

        // One flat quad, drawn both from the front and from behind.
        static GameObject Quad(Transform parent, Material material, string name)
        {
            // All quads share one mesh; the material is assigned as shared, so the caller keeps
            // ownership of it.
            GameObject o = new GameObject(name);
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
            MeshRenderer renderer = o.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return o;
        }

        // Two quads at right angles, standing on their lower edge.
        static Transform Cross(Transform parent, Material material, string name)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(parent, false);
            for (int i = 0; i < 2; i++)
            {
                GameObject side = Quad(o.transform, material, "side");
                side.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
                // Raising each side by half its height puts its lower edge at the cross's origin,
                // so scaling the cross in y makes it grow upward from the ground.
                side.transform.localPosition = Vector3.up * 0.5f;
            }
            return o.transform;
        }

        static ParticleSystem Sparks(Transform parent)
        {
            GameObject o = new GameObject("sparks");
            o.transform.SetParent(parent, false);
            // Turning -90° about x points the cone, which emits along local z, straight up.
            o.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem system = o.AddComponent<ParticleSystem>();
            // A newly added system plays at once, so it is stopped and cleared before its modules
            // are set and started again at the end.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.startLifetime = 1.4f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, StarSize);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
            main.startColor = new ParticleSystem.MinMaxGradient(ColumnColor, StarColor);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Show emits at most 100 sparks per second, and each lives 1.4 s, so about 140 are
            // alive at once, well under this cap.
            main.maxParticles = 300;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 4f;
            // A narrow 4° cone with the column ring's radius starts the sparks around the ring and
            // sends them nearly straight up.
            shape.radius = ColumnRing;
            ParticleSystemRenderer renderer = o.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = Copy(Dot());
            Tint(renderer.sharedMaterial, Color.white);
            system.Play();
            return system;
        }

        static Mesh QuadMesh()
        {
            if (quad != null)
            {
                return quad;
            }
            quad = new Mesh { name = "teleport quad" };
            // A unit square centred on the origin, from -0.5 to 0.5 in x and y, with UVs covering
            // the whole texture.
            quad.SetVertices(new List<Vector3> { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) });
            quad.SetUVs(0, new List<Vector2> { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
            // The two triangles are listed in both windings, so the quad is drawn from either
            // side.
            quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 }, 0);
            quad.RecalculateBounds();
            return quad;
        }

        // Two squares turned against each other, three rings and a band of short ticks.
        static Texture2D Star()
        {
            if (star != null)
            {
                return star;
            }
            // Segments are in a -1..1 square: two squares with corners at radius 0.88, the second
            // turned 45°, and 24 ticks from 0.9 to 0.97 spaced 15° apart and offset by 7.5°.
            List<(Vector2 from, Vector2 to)> segments = new List<(Vector2, Vector2)>();
            for (int square = 0; square < 2; square++)
            {
                for (int corner = 0; corner < 4; corner++)
                {
                    segments.Add((Polar(0.88f, square * 45f + corner * 90f), Polar(0.88f, square * 45f + (corner + 1) * 90f)));
                }
            }
            for (int spoke = 0; spoke < 24; spoke++)
            {
                float angle = spoke * 15f + 7.5f;
                segments.Add((Polar(0.9f, angle), Polar(0.97f, angle)));
            }
            Color[] pixels = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    // Pixel centres map onto -1..1, so a distance of 0.01 is about 1.28 pixels of
                    // the 256-pixel texture.
                    Vector2 point = new Vector2((x + 0.5f) / 256f * 2f - 1f, (y + 0.5f) / 256f * 2f - 1f);
                    float radius = point.magnitude;
                    float distance = Mathf.Min(Mathf.Abs(radius - 0.99f), Mathf.Abs(radius - 0.9f), Mathf.Abs(radius - 0.4f));
                    foreach ((Vector2 from, Vector2 to) in segments)
                    {
                        distance = Mathf.Min(distance, Segment(point, from, to));
                    }
                    // A line is solid at distance 0 and gone at 0.012, with a glow of up to 0.35
                    // reaching out to 0.06. At distance 0.006 the value is 0.5 + 0.315 = 0.815.
                    // Pixels outside radius 1 stay empty, so the square shows as a disc.
                    float rays = Mathf.Clamp01(1f - distance / 0.012f);
                    float bloom = Mathf.Clamp01(1f - distance / 0.06f) * 0.35f;
                    float value = Mathf.Clamp01(rays + bloom) * (radius < 1f ? 1f : 0f);
                    // Colour and alpha carry the same value, so brightness and coverage fall off
                    // together.
                    pixels[y * 256 + x] = new Color(value, value, value, value);
                }
            }
            star = Texture(256, 256, pixels, "teleport star");
            return star;
        }

        // Long along its own direction, narrow across it, and invisible on both of its ends.
        static Texture2D Fade()
        {
            if (fade != null)
            {
                return fade;
            }
            Color[] pixels = new Color[16 * 128];
            for (int y = 0; y < 128; y++)
            {
                // height runs from 0 at the bottom row to 1 at the top row.
                float height = (y + 0.5f) / 128f;
                for (int x = 0; x < 16; x++)
                {
                    float across = Mathf.Abs((x + 0.5f) / 16f * 2f - 1f);
                    // The value ramps in over the lowest twelfth of the height, then falls off as
                    // (1 - height)^1.5, and narrows with across squared. Halfway up at the centre it
                    // is about 0.5^1.5 ≈ 0.35, and near the top it is close to 0.
                    float value = Mathf.Pow(1f - height, 1.5f) * Mathf.Clamp01(height * 12f) * (1f - across * across);
                    pixels[y * 16 + x] = new Color(value, value, value, value);
                }
            }
            fade = Texture(16, 128, pixels, "teleport fade");
            return fade;
        }

        static Texture2D Dot()
        {
            if (dot != null)
            {
                return dot;
            }
            Color[] pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float radius = new Vector2((x + 0.5f) / 32f * 2f - 1f, (y + 0.5f) / 32f * 2f - 1f).magnitude;
                    // A squared falloff from about 1 at the centre to 0 at radius 1 and beyond;
                    // halfway out, the value is 0.25.
                    float value = Mathf.Pow(Mathf.Clamp01(1f - radius), 2f);
                    pixels[y * 32 + x] = new Color(value, value, value, value);
                }
            }
            dot = Texture(32, 32, pixels, "teleport dot");
            return dot;
        }

        static Texture2D Texture(int width, int height, Color[] pixels, string name)
        {
            // Clamp stops edge pixels from wrapping onto the opposite side; Apply(true) rebuilds
            // the mipmaps from the pixels.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels(pixels);
            texture.Apply(true);
            return texture;
        }

        static Vector2 Polar(float radius, float degrees)
        {
            float angle = degrees * Mathf.Deg2Rad;
            // Returns the point at the given radius and angle in degrees, with angles counted from
            // +x toward +y.
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }

        static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projects p onto the line through a and b, clamps the result to the segment's ends,
            // and measures the distance to that point; a and b must differ, or the division is by
            // zero.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }

        // One player's cast: a star on the ground, a ring of columns, a core, sparks,
        // a light and the cast sound.
        sealed class Effect
        {
            readonly GameObject root;
            readonly Material starMaterial;
            readonly Material columnMaterial;
            readonly Material coreMaterial;
            readonly Transform starTransform;
            readonly Transform[] columns;
            /// <summary>
            /// Each column's pulse phase in radians, drawn at random from 0..10, so the columns do
            /// not pulse in step.
            /// </summary>
            readonly float[] phases;
            readonly Transform core;
            readonly ParticleSystem sparks;
            readonly Light light;
            readonly GameObject sound;
            readonly AudioSource[] voices;
            /// <summary>
            /// Time.time at which the next voice starts; voice is the index of the one to start,
            /// toggling between 0 and 1.
            /// </summary>
            float nextSound;
            int voice;

            public Effect(Vector3 at)
            {
                root = new GameObject("TeleportCast");
                root.transform.position = at;
                // The three materials are cloned here and destroyed in Destroy; all columns share
                // one material, so they are tinted together.
                starMaterial = Copy(Star());
                columnMaterial = Copy(Fade());
                coreMaterial = Copy(Fade());

                starTransform = Quad(root.transform, starMaterial, "star").transform;
                // Turning the quad 90° about x lays it flat, and it sits 0.05 above the player's
                // position.
                starTransform.localPosition = Vector3.up * 0.05f;
                starTransform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                starTransform.localScale = new Vector3(StarSize, StarSize, 1f);

                // A ring of columns, each of them pulsing on its own.
                columns = new Transform[Columns];
                phases = new float[Columns];
                for (int i = 0; i < Columns; i++)
                {
                    float angle = i * Mathf.PI * 2f / Columns;
                    Transform column = Cross(root.transform, columnMaterial, "column");
                    column.localPosition = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ColumnRing;
                    columns[i] = column;
                    phases[i] = UnityEngine.Random.value * 10f;
                }

                core = Cross(root.transform, coreMaterial, "core");
                sparks = Sparks(root.transform);
                // The light starts dark until Show sets its intensity.
                light = new GameObject("light").AddComponent<Light>();
                light.transform.SetParent(root.transform, false);
                light.transform.localPosition = Vector3.up * 1.2f;
                light.type = LightType.Point;
                light.color = LightColor;
                light.range = 6f;
                light.intensity = 0f;

                // Two voices take turns with the same clip, so one can ring out while the
                // next one starts.
                AudioClip clip = Clip();
                // Without a clip, no sound object or voices are made, and Show skips its sound
                // part.
                if (clip != null)
                {
                    sound = new GameObject("sound");
                    sound.transform.SetParent(root.transform, false);
                    sound.transform.localPosition = Vector3.up * 1.2f;
                    voices = new[] { Voice(sound, clip), Voice(sound, clip) };
                    // Starting at the current time makes the first Show play a voice at once.
                    nextSound = Time.time;
                }
            }

            static AudioSource Voice(GameObject holder, AudioClip clip)
            {
                AudioSource source = holder.AddComponent<AudioSource>();
                source.clip = clip;
                source.playOnAwake = false;
                // Fully 3D: full volume out to 4 units, falling linearly to silence at SoundReach.
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 4f;
                source.maxDistance = SoundReach;
                source.volume = SoundVolume;
                source.outputAudioMixerGroup = mixer;
                return source;
            }

            // progress goes from nothing to the moment of arrival, after which flash ramps
            // out from full. A negative flash is the cast itself.
            public void Show(float progress, float flash)
            {
                progress = Mathf.Clamp01(progress);
                float t = Time.time;
                // fade is 1 during the cast and falls from 1 to 0 across the flash, dimming the
                // star and the columns.
                float fade = flash < 0f ? 1f : 1f - flash;

                // SmoothStep clamps its input, so the star reaches full brightness a quarter of
                // the way through the cast; it turns 20° per second about the vertical.
                Tint(starMaterial, StarColor * (Mathf.SmoothStep(0f, 1f, progress * 4f) * fade));
                starTransform.localRotation = Quaternion.Euler(90f, t * 20f, 0f);

                float rise = Mathf.SmoothStep(0f, 1f, progress);
                for (int i = 0; i < columns.Length; i++)
                {
                    float wobble = 0.6f + 0.4f * Mathf.Sin(t * 7f + phases[i]);
                    // wobble runs from 0.2 to 1, so a column's height factor stays between 0.76
                    // and 1, giving 2.43 to 3.2 units at full rise. The 0.01 floor keeps the scale
                    // above zero at the start.
                    columns[i].localScale = new Vector3(0.05f, Mathf.Max(0.01f, ColumnHeight * rise * (0.7f + 0.3f * wobble)), 0.05f);
                }
                Tint(columnMaterial, ColumnColor * (0.8f * fade));

                // During the cast the core goes from 0.1 to 0.6 as progress squared, which gives
                // 0.225 at halfway; in the flash it falls linearly from 1.5 to 0.
                float brightness = flash < 0f ? 0.1f + 0.5f * progress * progress : Mathf.Lerp(1.5f, 0f, flash);
                core.localScale = new Vector3(1.4f, ColumnHeight, 1.4f);
                // Multiplying a Color by a float also scales its alpha, so a brightness of 0
                // leaves the core fully transparent.
                Tint(coreMaterial, Color.white * brightness);

                ParticleSystem.EmissionModule emission = sparks.emission;
                // Emits 20 to 100 sparks per second during the cast; the flash stops emission and
                // lets the live sparks finish.
                emission.rateOverTime = flash < 0f ? 20f + 80f * progress : 0f;

                // The light rises from 0.5 to 3 during the cast and drops from 6 to 0 over the
                // flash.
                light.intensity = flash < 0f ? 0.5f + 2.5f * progress : Mathf.Lerp(6f, 0f, flash);

                if (voices == null)
                {
                    return;
                }
                if (flash < 0f)
                {
                    // With starts at 0, 2.5 and 5 s, a call at 2.6 s gives max(5, 3.85) = 5, which
                    // keeps the beat. After a stall, a call at 7 s gives max(5, 8.25) = 8.25, so
                    // missed beats are not replayed.
                    if (Time.time >= nextSound)
                    {
                        voices[voice].Play();
                        voice = 1 - voice;

                        // The next start keeps its beat, but never comes sooner than 1.25 s.
                        nextSound = Mathf.Max(nextSound + SoundEvery, Time.time + 1.25f);
                    }
                }
                else
                {
                    // flash times FlashSeconds is the number of seconds since arrival, so the
                    // voices go silent 0.3 s in; at flash 0.1 (0.09 s), quiet is 0.7.
                    float quiet = Mathf.Clamp01(1f - flash * FlashSeconds / SoundFade);
                    foreach (AudioSource source in voices)
                    {
                        source.volume = SoundVolume * quiet;
                    }
                }
            }

            public void Destroy(bool fade)
            {
                // The flash has already silenced the voices by the time an arrival ends, so the
                // fader mostly runs for casts stopped without a flash.
                if (fade && voices != null && voices.Any(v => v.isPlaying && v.volume > 0.01f))
                {
                    // The sound is detached so it can fade out after the effect is gone.
                    sound.transform.SetParent(null, true);
                    sound.AddComponent<SoundFader>().Begin(voices);
                }
                // Destroying root also removes the star, columns, core, sparks, light and any
                // sound still attached; the cloned materials, the sparks' one too, are destroyed
                // separately, while the shared textures and mesh stay.
                UnityEngine.Object.Destroy(sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial);
                UnityEngine.Object.Destroy(root);
                UnityEngine.Object.Destroy(starMaterial);
                UnityEngine.Object.Destroy(columnMaterial);
                UnityEngine.Object.Destroy(coreMaterial);
            }
        }

        // Fades the detached voices out, then removes the object that holds them.
        sealed class SoundFader : MonoBehaviour
        {
            AudioSource[] voices;
            /// <summary>
            /// Each voice's volume at the moment fading began, in the same order as voices.
            /// </summary>
            float[] from;
            float started;

            /// <summary>
            /// Must run right after AddComponent and before the first Update, which reads voices
            /// and from.
            /// </summary>
            public void Begin(AudioSource[] sources)
            {
                voices = sources;
                from = sources.Select(v => v.volume).ToArray();
                started = Time.time;
            }

            void Update()
            {
                // The fade is linear over SoundFade: 0.15 s in, a voice that started at 0.45 plays
                // at 0.225. Destroying its own game object removes the detached sound object along
                // with its voices.
                float quiet = 1f - (Time.time - started) / SoundFade;
                if (quiet <= 0f)
                {
                    Destroy(gameObject);
                    return;
                }
                for (int i = 0; i < voices.Length; i++)
                {
                    voices[i].volume = from[i] * quiet;
                }
            }
        }
    }
}
