using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The look of the docks' wood. Each kind draws a copy of the plank material, dressed with its
    /// own embedded picture, normal map and gloss when its picture is embedded.
    /// </summary>
    public static class KwPierLooks
    {
        /// <summary>The material a dock's own pieces are drawn with, made once per kind.</summary>
        public static Material Of(KwPierKind kind)
        {
            // Cached by kind id, so every dock of a kind shares one material and a change to it
            // shows on all of them.
            if (made.TryGetValue(kind.Id, out Material old)) return old;

            Material source = KwPrefabs.Planks;
            // Nothing is cached when the plank material is missing, so a later call tries again.
            if (source == null) return null;

            Material look = new Material(source)
            {
                name = "bs_pier_" + kind.Id,
                color = Color.white,
                mainTextureScale = Vector2.one,
                mainTextureOffset = Vector2.zero,
            };

            // The material is cached whether it was dressed or not, so a kind made while icons
            // cannot render stays plain plank.
            if (KwIcons.CanRender) Dress(look, kind);

            made[kind.Id] = look;
            return look;
        }

        /// <summary>Puts this dock's own picture and roughness on a material.</summary>
        private static void Dress(Material look, KwPierKind kind)
        {
            Texture2D picture = Load(look.name + ".png", false);
            if (picture == null)
            {
                Log.Warn("Broadside docks: " + look.name + ".png is not embedded; " +
                         "those docks wear the plank wood.");
                return;
            }

            look.mainTexture = picture;

            // The normal map is loaded as linear data so its directions are not colour-corrected.
            Texture2D bump = Load(look.name + "_n.png", true);
            if (bump != null && look.HasProperty("_BumpMap")) look.SetTexture("_BumpMap", bump);

            if (look.HasProperty("_Glossiness"))
                look.SetFloat("_Glossiness", Gloss.TryGetValue(kind.Id, out float amount) ? amount : 0.18f);
        }
        private static Texture2D Load(string file, bool linear)
        {
            Texture2D texture = KwTextures.Load(file, linear, TextureWrapMode.Clamp, TextureWrapMode.Clamp, false);
            if (texture != null) texture.filterMode = FilterMode.Point;
            return texture;
        }

        private static readonly Dictionary<string, float> Gloss = new Dictionary<string, float>
        {
            ["wood"] = 0.18f, ["corewood"] = 0.2f, ["finewood"] = 0.26f,
        };

        private static readonly Dictionary<string, Material> made = new Dictionary<string, Material>();
    }
}
