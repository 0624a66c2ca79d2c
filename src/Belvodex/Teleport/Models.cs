/*
 * Loads the module's own models, icons, textures and cast sound from the files that ship beside its
 * dll, each read through TeleportPlugin.Host, and keeps what it made until Clear. A model file holds
 * its slots in submesh order, the vertices, each slot's triangles and the collider boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Belvodex.Teleport
{
    /// <summary>The module's own art: the two models, their icons and textures, and the cast sound.</summary>
    public static class Models
    {
        private static readonly Dictionary<string, Model> models = new Dictionary<string, Model>();
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();

        /// <summary>A model as its file describes it, and the mesh built from it.</summary>
        [Serializable]
        public sealed class Model
        {
            public string[] slots;
            public Vector3[] vertices;
            public Vector2[] uv;
            /// <summary>The triangles of each slot, in the order of slots.</summary>
            public Part[] submeshes;
            public List<Box> boxes = new List<Box>();
            [NonSerialized] public Mesh mesh;
        }

        [Serializable]
        public sealed class Part
        {
            public int[] triangles;
        }

        /// <summary>One collider box, in the model's own space.</summary>
        [Serializable]
        public sealed class Box
        {
            public Vector3 center;
            public Quaternion rotation;
            public Vector3 size;
        }

        public static Model Load(string name)
        {
            if (models.TryGetValue(name, out Model cached))
            {
                return cached;
            }

            Model model = JsonUtility.FromJson<Model>(Encoding.UTF8.GetString(TeleportPlugin.Host.ReadAsset("models/" + name + ".json")));
            // One submesh per slot, so the renderer's materials pair with the slots by index.
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(model.vertices.ToList());
            if (model.uv != null && model.uv.Length == model.vertices.Length)
            {
                mesh.SetUVs(0, model.uv.ToList());
            }
            mesh.subMeshCount = model.slots.Length;
            for (int i = 0; i < model.slots.Length; i++)
            {
                mesh.SetTriangles(model.submeshes[i].triangles, i);
            }
            mesh.RecalculateBounds();
            model.mesh = mesh;
            models[name] = model;
            return model;
        }

        public static Sprite Icon(string name)
        {
            if (!icons.TryGetValue(name, out Sprite icon))
            {
                Texture2D texture = Texture("icons/" + name + ".png", false);
                icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                icon.name = name;
                icons[name] = icon;
            }
            return icon;
        }

        /// <summary>The image at a path relative to the mod folder; linear for normal and metal maps.</summary>
        public static Texture2D Texture(string path, bool linear)
        {
            if (textures.TryGetValue(path, out Texture2D cached))
            {
                return cached;
            }

            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = Path.GetFileNameWithoutExtension(path) };
            if (!texture.LoadImage(TeleportPlugin.Host.ReadAsset(path)))
            {
                throw new InvalidDataException(path + " is not an image");
            }
            textures[path] = texture;
            return texture;
        }

        /// <summary>The clip of a 16-bit PCM wave file; any other file throws.</summary>
        public static AudioClip Sound(string name)
        {
            if (sounds.TryGetValue(name, out AudioClip cached))
            {
                return cached;
            }

            string file = "sounds/" + name + ".wav";
            using BinaryReader reader = new BinaryReader(new MemoryStream(TeleportPlugin.Host.ReadAsset(file)));
            if (reader.BaseStream.Length < 12 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF" || reader.ReadInt32() < 4 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
            {
                throw new InvalidDataException(file + " is not a wave file");
            }

            int channels = 0, rate = 0;
            byte[] data = null;
            // Chunks follow one another as a four-letter name, a length and the body, padded to an
            // even length.
            while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
            {
                string chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
                int length = reader.ReadInt32();
                byte[] body = reader.ReadBytes(length);
                if (length % 2 == 1 && reader.BaseStream.Position < reader.BaseStream.Length) reader.ReadByte();
                if (chunk == "fmt " && body.Length >= 16)
                {
                    if (BitConverter.ToInt16(body, 0) != 1 || BitConverter.ToInt16(body, 14) != 16)
                    {
                        throw new InvalidDataException(file + " is not 16-bit PCM");
                    }
                    channels = BitConverter.ToInt16(body, 2);
                    rate = BitConverter.ToInt32(body, 4);
                }
                else if (chunk == "data")
                {
                    data = body;
                }
            }
            if (channels < 1 || rate < 1 || data == null)
            {
                throw new InvalidDataException(file + " has no 16-bit PCM format and data");
            }

            float[] samples = new float[data.Length / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
            }
            AudioClip clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
            clip.SetData(samples, 0);
            sounds[name] = clip;
            return clip;
        }

        public static void Clear()
        {
            models.Clear();
            icons.Clear();
            textures.Clear();
            sounds.Clear();
        }
    }
}
