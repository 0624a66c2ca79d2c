/*
 * Stand-in for the Unity engine's assets and parts that draw, sound and show: shaders with the
 * properties they declare, materials, textures (PNG decoded through StbImageSharp), sprites, meshes,
 * renderers, colliders, particle systems, lights, audio, canvases, ScriptableObject, JsonUtility,
 * Screen, SystemInfo and LayerMask. Nothing is drawn or heard; each keeps the state it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using StbImageSharp;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties;

        /// <summary>A shader of the build, with the properties it declares.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            // Unity has no public Shader constructor and finds shaders among loaded assets; here
            // each constructed shader registers itself for Find, and a later one with the same
            // name replaces the earlier.
            known[name] = this;
        }

        public static Shader Find(string name) => known.TryGetValue(name, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;
        public Shader shader;
        public int renderQueue = 2000;
        public Vector2 mainTextureScale = Vector2.one;
        public Vector2 mainTextureOffset;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            values = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        /// <summary>
        /// Unlike Unity's copy constructor, this leaves mainTextureScale and mainTextureOffset at
        /// their defaults instead of copying them from the source.
        /// </summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        /// <summary>
        /// A property never set gives 0 here, and GetColor gives clear, where Unity returns the
        /// default value the shader declares.
        /// </summary>
        public float GetFloat(string property) => values.TryGetValue(property, out object v) && v is float f ? f : 0f;
        public Color GetColor(string property) => values.TryGetValue(property, out object v) && v is Color c ? c : Color.clear;
        public Texture GetTexture(string property) => values.TryGetValue(property, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Texture
    {
        internal Color[] pixels;
        public readonly bool linear;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            this.width = width;
            this.height = height;
            this.linear = linear;
            pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Empty: Unity uploads the pixels to the GPU here and, with makeNoLongerReadable, drops
        /// the CPU copy, while this stub keeps the pixels readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        internal bool Decode(byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            (width, height) = (image.Width, image.Height);
            pixels = new Color[width * height];
            // Unity's rows run from the bottom up.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    byte[] d = image.Data;
                    pixels[y * width + x] = new Color(d[i] / 255f, d[i + 1] / 255f, d[i + 2] / 255f, d[i + 3] / 255f);
                }
            return true;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// On data it cannot decode, this stub returns false and leaves the texture unchanged,
        /// where Unity turns it into a small question-mark image; markNonReadable is ignored.
        /// </summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false) => texture.Decode(data);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, name = texture.name };
    }

    public class Mesh : Object
    {
        private readonly List<int[]> submeshes = new List<int[]> { Array.Empty<int>() };
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public Bounds bounds;

        public int vertexCount => vertices.Length;

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(Array.Empty<int>());
                submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        /// <summary>
        /// The channel is ignored: every call writes the one uv array, unlike Unity's separate UV
        /// channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) => uv = list.ToArray();

        /// <summary>
        /// Unlike Unity's SetTriangles, which recalculates bounds by default, this leaves bounds as
        /// they were, so RecalculateBounds must follow.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (triangles.Any(i => i < 0 || i >= vertices.Length)) throw new ArgumentException("a triangle points past the vertices of " + name);
            submeshes[submesh] = (int[])triangles.Clone();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices.Aggregate(Vector3.Min), max = vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) / 2f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] materials = Array.Empty<Material>();
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class LODGroup : Component { }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere, Cone = 4 }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, rateOverTime = 10f;
        public MinMaxGradient startColor = new MinMaxGradient(Color.white, Color.white);
        public ParticleSystemSimulationSpace simulationSpace;
        public int maxParticles = 1000;
        public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        public float angle = 25f, radius = 1f;

        public MainModule main => new MainModule { system = this };
        public ShapeModule shape => new ShapeModule { system = this };
        public EmissionModule emission => new EmissionModule { system = this };
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;

            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;

            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        public struct MainModule
        {
            internal ParticleSystem system;
            public MinMaxCurve startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
            public MinMaxCurve startSpeed { get => system.startSpeed; set => system.startSpeed = value; }
            public MinMaxCurve startSize { get => system.startSize; set => system.startSize = value; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
        }

        public struct ShapeModule
        {
            internal ParticleSystem system;
            public ParticleSystemShapeType shapeType { get => system.shapeType; set => system.shapeType = value; }
            public float angle { get => system.angle; set => system.angle = value; }
            public float radius { get => system.radius; set => system.radius = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem system;
            public MinMaxCurve rateOverTime { get => system.rateOverTime; set => system.rateOverTime = value; }
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float playedAt = float.NegativeInfinity;
        public AudioClip clip;
        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, volume = 1f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;

        /// <summary>
        /// A clip counts as playing for its length after Play, and playOnAwake never starts it,
        /// unlike Unity, which plays on awake.
        /// </summary>
        public bool isPlaying => clip != null && Time.time - playedAt < clip.length;
        public void Play() => playedAt = Time.time;
    }

    public class Canvas : Behaviour { }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only runs the constructor, even a private one; Unity also calls Awake and OnEnable on
        /// the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class JsonUtility
    {
        // Unity reads fields only, and none marked [NonSerialized].
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        foreach (var p in info.Properties.Where(p => p.AttributeProvider is not FieldInfo f || f.IsNotSerialized).ToList())
                            info.Properties.Remove(p);
                    },
                },
            },
        };

        /// <summary>
        /// IncludeFields reads public fields only, so private fields marked [SerializeField], which
        /// Unity fills, stay at their defaults here.
        /// </summary>
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Vulkan;
    }

    public static class LayerMask
    {
        private static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece" };

        public static int NameToLayer(string name) => Array.IndexOf(layers, name);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name) => this.name = name;
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour { }
}

namespace TMPro
{
    /// <summary>Stand-in for TextMeshPro's text component: the text it shows.</summary>
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
