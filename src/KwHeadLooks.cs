using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The figurehead's material in each biome tier: the planks dressed with the
    /// cap heads' material and a little gloss, tinted per tier and cached.
    /// </summary>
    public static class KwHeadLooks
    {
        /// <summary>Enough varnish to carry the grain without shining.</summary>
        private const float Gloss = 0.15f;

        private static Material plain;

        /// <summary>The head's tint in each biome tier.</summary>
        private static readonly Dictionary<string, Color> Tints =
            new Dictionary<string, Color>
            {
                ["meadows"] = new Color(1f, 0.88f, 0.7f),
                ["blackforest"] = new Color(0.78f, 0.6f, 0.44f),
                ["swamp"] = new Color(0.6f, 0.54f, 0.45f),
                ["mountains"] = new Color(0.62f, 0.6f, 0.56f),
                ["plains"] = new Color(0.58f, 0.44f, 0.32f),
                ["mistlands"] = new Color(0.5f, 0.38f, 0.35f),
                ["ashlands"] = new Color(0.22f, 0.19f, 0.18f),
            };

        private static readonly Dictionary<string, Material> made =
            new Dictionary<string, Material>();

        /// <summary>The head's material in a biome tier, cached by it.</summary>
        public static Material For(KwBiomeTier tier)
        {
            // A cached material destroyed with its scene reads as null and is made again.
            if (made.TryGetValue(tier.Id, out Material cached) && cached != null)
            {
                return cached;
            }
            // This local hides the field of the same name; the field is filled inside Plain.
            Material plain = Plain();
            if (plain == null)
            {
                // Null until everything Plain needs is ready; nothing is cached, so a later call
                // tries again.
                return null;
            }
            cached = new Material(plain) { name = "kw_head_" + tier.Id };
            // A tier without a tint gets white, the plain material untinted.
            cached.color = Tints.TryGetValue(tier.Id, out Color tint) ? tint : Color.white;
            return made[tier.Id] = cached;
        }

        /// <summary>Whether a material is the meadows tier's head material.</summary>
        public static bool IsMeadows(Material material)
        {
            // False until a meadows material has been made.
            return made.TryGetValue(KwBiomeTiers.Meadows.Id, out Material plain)
                && material == plain;
        }

        private static Material Plain()
        {
            if (plain != null)
            {
                return plain;
            }
            // Not until the ship body, the planks and the cap heads are ready.
            if (!KwShipBody.Drawn || KwPrefabs.Planks == null
                || KwCapHeads.Of(KwCaps.Styles[0].Id) == null
                || KwCapHeads.Material == null)
            {
                return null;
            }
            // Made once and kept; every tier's material is copied from it.
            return plain = BundlePrefabs.GameMaterials.Plain(
                BundlePrefabs.GameMaterials.Dress(KwPrefabs.Planks, KwCapHeads.Material),
                Gloss);
        }
    }
}
