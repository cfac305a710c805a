using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// One wood a dockside piece can also be built in: its variant's prefab name and albedo texture carry the id.
    /// </summary>
    public sealed class KwDockTier
    {
        public KwDockTier(string id, string pier, string words, string item) { Id = id; Pier = pier; Words = words; Item = item; }

        /// The wood's id, suffixed to prefab and texture names.
        public string Id { get; }

        /// The pier material this wood matches.
        public string Pier { get; }

        public string Words { get; }

        /// The item the wood is made of.
        public string Item { get; }

        /// The variant's prefab name for the plain one.
        public string Prefab(string plain) { return plain + "_" + Id; }

        /// The embedded albedo texture of the bundle in this wood.
        public string Albedo(string bundle) { return bundle + "_albedo_" + Id + ".png"; }
    }

    public static class KwDockTiers
    {
        public static readonly KwDockTier Core = new KwDockTier("core", "corewood", "core wood", "RoundLog");
        public static readonly KwDockTier Fine = new KwDockTier("fine", "finewood", "fine wood", "FineWood");
        /// <summary>
        /// The order here is the order the variants follow their plain piece, core then fine.
        /// </summary>
        public static readonly KwDockTier[] All = { Core, Fine };

        // The pieces that are also built in each wood.
        private static readonly string[] Tiered =
        {
            "mooringpost", "anchor", "netrack", "creels", "beacon", "fenders", "bell",
        };

        public static KwDockDef[] Expand(IEnumerable<KwDockDef> defs)
        {
            var made = new List<KwDockDef>();
            foreach (KwDockDef def in defs)
            {
                made.Add(def);
                // One def per wood, in All's order; "bell" gives bell, then its core and fine
                // variants. The match is exact and case-sensitive, and a tiered id with no def
                // adds nothing.
                if (Has(def.Id)) { made.AddRange(Array.ConvertAll(All, def.In)); }
            }
            return made.ToArray();
        }

        public static bool Has(string id) { return Array.IndexOf(Tiered, id) >= 0; }

        /// The wood matching a pier material, or null.
        public static KwDockTier OfPier(string material)
        {
            // Null when no wood matches, including for a null material.
            return Array.Find(All, t => t.Pier == material);
        }

        // Each texture is loaded once.
        private static readonly Dictionary<string, Texture2D> albedos = new Dictionary<string, Texture2D>();

        /// <summary>The variant's albedo texture; <c>null</c> for a plain piece or a texture that is not embedded.</summary>
        public static Texture2D Albedo(KwDockDef def)
        {
            if (def.Tier == null) { return null; }
            string file = def.Tier.Albedo(def.Bundle);
            Texture2D made;
            // Missing textures are cached as null too, so each file is tried, and warned about,
            // only once.
            if (albedos.TryGetValue(file, out made)) { return made; }
            made = KwTextures.Load(file, false, TextureWrapMode.Repeat, TextureWrapMode.Repeat, false);
            // Point filtering keeps the texels hard-edged instead of blended.
            if (made != null) { made.filterMode = FilterMode.Point; }
            else { Log.Warn("Broadside: " + file + " is not embedded; " + def.Prefab + " wears the plain wood."); }
            return albedos[file] = made;
        }

        /// Renders icons for the pieces, sharing one rig.
        public static void Icons(IEnumerable<GameObject> pieces)
        {
            if (!KwIcons.CanRender) { return; }
            // The rig is made lazily by the first icon rendered and disposed even if a render
            // throws; it stays null when no icon is rendered.
            KwIconRig rig = null;
            try
            {
                foreach (GameObject piece in pieces) { Icon(ref rig, piece); }
            }
            finally { rig?.Dispose(); }
        }

        // Only the wood variants and the dock lantern get a rendered icon.
        private static void Icon(ref KwIconRig rig, GameObject piece)
        {
            // Looked up by prefab name, so a piece whose name matches no def gets no icon.
            KwDockDef def = Array.Find(KwDockside.Defs, d => d.Prefab == piece.name);
            Sprite photo = def != null && (def.Tier != null || def.Prefab == "BS_dock_lantern") ? KwIcons.Icon(ref rig, piece.transform, piece.name) : null;
            if (photo != null) { piece.GetComponent<Piece>().m_icon = photo; }
        }
    }
}
