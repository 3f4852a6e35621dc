/*
 * Serializable data classes describe a skinned model: bones with rest poses, meshes, and clips of
 * per-bone frames. Media loads these from packed files and caches textures and sprites read from
 * the Assets folder next to the plugin. Load must run before Model, because models stays null
 * until then and Model would fail. Texture and Icon load lazily by name and cache what they build,
 * and Texture can also swap in hand-made mip levels. When an icon file is absent, Icon asks
 * PlaceholderIcons for a generated disc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace DeidaraMod
{
    [Serializable]
    public class PoseData
    {
        public float[] p;
        public float[] q;
        public float[] s;
    }

    [Serializable]
    public class BoneData
    {
        public string name;
        public int parent;
        public PoseData rest;
    }

    [Serializable]
    public class MeshData
    {
        public string name;
        public string texture;
        public float[] color;
        public float[] v;
        public float[] n;
        public float[] uv;
        public float[] bw;
        public int[] bi;
        public int[] tri;
    }

    [Serializable]
    public class FrameData
    {
        public PoseData[] bones;
    }

    [Serializable]
    public class ClipData
    {
        public string name;
        public float duration;
        public bool loop;
        public FrameData[] frames;
    }

    [Serializable]
    public class ModelData
    {
        public BoneData[] bones;
        public MeshData[] meshes;
        public ClipData[] clips;
    }

    // Models, textures and icons shipped in the plugin's Assets folder.
    public static class Media
    {
        /// <summary>
        /// Stays null until Load runs.
        /// </summary>
        private static Dictionary<string, ModelData> models;
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Recomputed on every access from the plugin's file location.
        /// </summary>
        public static string Assets
        {
            get { return Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Assets"); }
        }

        public static T Read<T>(string path)
        {
            // The stream is disposed after deserializing, even if reading throws.
            using (FileStream stream = File.OpenRead(path))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static void Load()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The base pack is required, while the extra packs are optional and applied in order,
            // so a later pack replaces any role with the same key.
            models = DeidaraPack.Load(Path.Combine(Assets, "DeidaraModels.bin"));
            foreach (string extra in new[] { "DeidaraExtra.bin", "DeidaraSkins.bin", "DeidaraSand.bin" })
            {
                string path = Path.Combine(Assets, extra);
                if (!File.Exists(path)) continue;
                foreach (KeyValuePair<string, ModelData> entry in DeidaraPack.Load(path))
                    models[entry.Key] = entry.Value;
            }
            Plugin.Log.LogInfo("DEIDARA_MEDIA models=" + string.Join(",", models.Keys.ToArray()) + " ms=" + watch.ElapsedMilliseconds);
        }

        public static bool HasModel(string role)
        {
            // Safe before Load, where it just returns false.
            return models != null && models.ContainsKey(role);
        }

        public static ModelData Model(string role)
        {
            ModelData model;
            // An unknown role throws rather than returning null.
            if (!models.TryGetValue(role, out model)) throw new InvalidDataException("Deidara model missing: " + role);
            return model;
        }

        public static Texture2D Texture(string file)
        {
            // Empty names return null without touching the cache.
            if (string.IsNullOrEmpty(file)) return null;
            Texture2D texture;
            // Misses are cached as null too, so a missing file is looked up only once.
            if (textures.TryGetValue(file, out texture)) return texture;
            string path = Path.Combine(Assets, file);
            // When the file is not directly under Assets, the VFX subfolder is tried next.
            if (!File.Exists(path)) path = Path.Combine(Assets, "VFX", file);
            if (!File.Exists(path))
            {
                textures[file] = null;
                return null;
            }
            // LoadImage resizes the 2x2 texture to the image's real size.
            texture = new Texture2D(2, 2);
            ImageConversion.LoadImage(texture, File.ReadAllBytes(path));
            texture.wrapMode = TextureWrapMode.Repeat;
            LoadAuthoredMips(texture, path);
            if (file.StartsWith("Storm_2itc") && !file.Contains("eye"))
            {
                texture.filterMode = FilterMode.Trilinear;
                texture.anisoLevel = 8;
            }
            // Caches and returns the texture in one step.
            return textures[file] = texture;
        }

        // Replaces generated mip levels with "<name>.mip<level>.png" files next to the texture, where present.
        private static void LoadAuthoredMips(Texture2D texture, string path)
        {
            // Textures without mips have nothing to replace.
            if (texture.mipmapCount < 2) return;
            // This drops the last four characters, assuming an extension like ".png". For example,
            // "a.png" gives "a", so level 1 is read from "a.mip1.png".
            string stem = path.Substring(0, path.Length - 4);
            int loaded = 0;
            for (int level = 1; level < texture.mipmapCount; level++)
            {
                string mipPath = stem + ".mip" + level + ".png";
                // Loading stops at the first missing level, so later files are ignored.
                if (!File.Exists(mipPath)) break;
                Texture2D mip = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(mip, File.ReadAllBytes(mipPath));
                // Expected size halves per level but never goes below 1. For example, a 512x256
                // texture at level 2 expects 128x64.
                int width = Math.Max(1, texture.width >> level);
                int height = Math.Max(1, texture.height >> level);
                // A level with the wrong size is logged and skipped, and later levels still load.
                if (mip.width == width && mip.height == height)
                {
                    texture.SetPixels32(mip.GetPixels32(), level);
                    loaded++;
                }
                else
                {
                    Plugin.Log?.LogWarning("DEIDARA_MIPS size mismatch " + mipPath);
                }
                UnityEngine.Object.Destroy(mip);
            }
            if (loaded > 0)
            {
                // Apply(false) uploads the levels without regenerating mips, which would overwrite
                // the loaded ones.
                texture.Apply(false);
                Plugin.Log?.LogInfo("DEIDARA_MIPS " + Path.GetFileName(path) + " levels=" + loaded + " of "
                    + (texture.mipmapCount - 1) + " fmt=" + texture.format);
            }
        }

        public static Sprite Icon(string role)
        {
            Sprite sprite;
            // The cache keeps the disk and the placeholder from being hit again for the same role.
            if (icons.TryGetValue(role, out sprite)) return sprite;
            string path = Path.Combine(Assets, "Icons", role + ".png");
            Texture2D texture;
            if (File.Exists(path))
            {
                texture = new Texture2D(2, 2);
                ImageConversion.LoadImage(texture, File.ReadAllBytes(path));
            }
            else
            {
                texture = PlaceholderIcons.Make(role);
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            // This crops a centred square. For example, a 200x100 image gives a side of 100
            // starting at x = 50.
            int side = Math.Min(texture.width, texture.height);
            return icons[role] = Sprite.Create(texture,
                new Rect((texture.width - side) / 2, (texture.height - side) / 2, side, side), Vector2.one * 0.5f);
        }
    }

    public static class PlaceholderIcons
    {
        public static Texture2D Make(string role)
        {
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dx = (x - 63.5f) / 63.5f;
                    float dy = (y - 63.5f) / 63.5f;
                    // Pixels inside a radius of about 0.55 of the half-width are red and the rest
                    // dark.
                    bool inside = dx * dx + dy * dy < 0.3f;
                    pixels[y * 128 + x] = inside ? new Color(0.9f, 0.15f, 0.12f) : new Color(0.12f, 0.05f, 0.05f);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            // Logged once per role, because Icon caches the resulting sprite.
            Plugin.Log.LogWarning("DEIDARA_ICON missing " + role + " (placeholder used)");
            return texture;
        }
    }
}
