/*
 * Gives each sail the material for its cloth, pattern and frame. Where no painting is needed this
 * is the plain cloth material; otherwise it is a copy carrying a painted 256-pixel texture.
 * Painted materials are cached by a key built from cloth, pattern, frame and emblem, and keys
 * whose painting failed are remembered so they are not retried. Glass makes one see-through copy
 * per look, and Clear destroys everything made and empties the caches.
 */
using System.Collections.Generic;
using UnityEngine;
using GeometryUtility = UnityEngine.GeometryUtility;

namespace Broadside
{
    /// <summary>
    /// What a sail is made of: its cloth, dressed with its pattern and wear.
    /// </summary>
    public static class KwSailLooks
    {
        public const int Size = 256;

        private static readonly Dictionary<string, Material> made = new Dictionary<string, Material>();
        private static readonly HashSet<string> failed = new HashSet<string>();

        public static Material Of(KwSailSpec spec)
        {
            return Of(spec.Cloth, spec.Pattern, KwSailFrame.Of(spec.Shape, spec.Width, spec.Height, 90f, 0f));
        }

        public static Material Of(string cloth, KwSailPattern pattern, KwSailFrame frame)
        {
            Material plain = KwSailCloth.Of(cloth);
            // A plain pattern on an unworn cloth needs no painting. With no plain material, or
            // with drawing unavailable, the plain one is returned as is.
            if ((pattern.IsPlain && !KwSailWear.Worn(cloth)) || plain == null || !KwSailPixels.Drawn)
            {
                return plain;
            }
            string key = Key(cloth, pattern, frame);
            // The null check also catches materials that have been destroyed, which Unity compares
            // equal to null, so they are painted again.
            if (made.TryGetValue(key, out Material existing) && existing != null)
            {
                return existing;
            }
            if (failed.Contains(key))
            {
                return plain;
            }
            Material dressed = Painted(plain, cloth, pattern, frame);
            if (dressed == null)
            {
                failed.Add(key);
                return plain;
            }
            return made[key] = dressed;
        }

        /// <summary>
        /// What a painted material is cached by: a shaped pattern, a jib or a worn cloth depends on the whole frame,
        /// anything else only on the frame's shape.
        /// </summary>
        private static string Key(string cloth, KwSailPattern pattern, KwSailFrame frame)
        {
            // For example, two unworn, unshaped, non-jib sails of the same shape but different
            // sizes share a key and so one material, while a worn cloth keys on the whole frame.
            // An emblem adds its stamp to the key.
            bool cut = pattern.Shaped || frame.Jib || KwSailWear.Worn(cloth);
            return cloth + "|" + pattern.ToString() + "|" + (cut ? frame.Key : frame.Shape.ToString()) + "|" +
                (pattern.HasEmblem ? KwSailEmblems.Stamp(pattern.Art) : "");
        }

        private static Material Painted(Material plain, string cloth, KwSailPattern pattern, KwSailFrame frame)
        {
            try
            {
                Texture source = plain.mainTexture;
                if (source == null)
                {
                    return null;
                }
                Color32[] pixels = Pixels(source, cloth, pattern, frame);
                Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "broadside_sail_" + pattern.ToString() };
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = source.filterMode;
                texture.anisoLevel = source.anisoLevel;
                texture.SetPixels32(pixels);
                // Apply with true, true builds the mipmaps and then drops the CPU copy of the
                // pixels.
                texture.Apply(true, true);
                // The new material copies the plain one's settings and swaps in only the painted
                // texture.
                return new Material(plain) { name = plain.name + " (" + pattern.ToString() + ")", mainTexture = texture };
            }
            catch (System.Exception exception)
            {
                Log.Warn("Broadside: the sail pattern " + pattern + " could not be painted (" +
                    exception.Message + "); the sail is plain.");
                // A null result makes Of record the key as failed and fall back to the plain
                // material.
                return null;
            }
        }

        private static Color32[] Pixels(Texture source, string cloth, KwSailPattern pattern, KwSailFrame frame)
        {
            Color32[] canvas = KwSailPixels.Read(source, Size, Size);
            KwEmblemArt emblem = pattern.HasEmblem ? KwSailEmblems.Art(pattern.Art) : null;
            Color32[] drawn = pattern.IsPlain ? canvas
                : KwSailPaint.Paint(canvas, Size, pattern, frame, emblem);
            // Wear is laid over the drawn pixels, with the unpainted canvas passed in alongside.
            return KwSailWear.Worn(cloth) ? KwSailWear.Wear(drawn, canvas, Size, frame) : drawn;
        }

        private static readonly Dictionary<Material, Material> glass = new Dictionary<Material, Material>();

        private static readonly Color Glazed = new Color(1f, 1f, 1f, 0.35f);

        /// <summary>
        /// The same texture on a see-through material drawn over what is behind it. One material per look, so
        /// repeated previews reuse it.
        /// </summary>
        public static Material Glass(Material look)
        {
            if (look == null)
            {
                return null;
            }
            if (glass.TryGetValue(look, out Material existing) && existing != null)
            {
                return existing;
            }
            // With neither shader found, the opaque look itself is returned and nothing is cached.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (shader == null)
            {
                return look;
            }
            Material clear = new Material(shader)
            {
                mainTexture = look.mainTexture, color = Glazed, renderQueue = 3000
            };
            return glass[look] = clear;
        }

        public static void Clear()
        {
            foreach (Material material in made.Values)
            {
                if (material == null)
                {
                    continue;
                }
                // Painted materials own their textures, so both are destroyed. Glass materials
                // share the look's texture, so only the material itself is destroyed.
                UnityEngine.Object.Destroy(material.mainTexture);
                UnityEngine.Object.Destroy(material);
            }
            foreach (Material material in glass.Values)
            {
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
            made.Clear();
            // Clearing failed lets painting be tried again for every key.
            failed.Clear();
            glass.Clear();
            KwSailEmblems.Clear();
        }
    }
}
