using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Rigs all of a ship's running-rigging fittings — every shroud's deadeyes and strap, every
    /// stay's eyebolt, every post's cleat — into one set of meshes: one mesh per material a fitting
    /// is made from and per tier, so each tier's fittings draw as at most four objects, however many
    /// shrouds and stays it carries.
    /// </summary>
    public static class KwTieLook
    {
        /// <summary>The holder's name; also how an older piling's own fittings are found again.</summary>
        public const string Name = "kw_ties";

        /// <summary>
        /// Tiers missing from this table fall back to blackmetal when their materials are picked.
        /// </summary>
        private static readonly Dictionary<string, KwLook> Metals = new Dictionary<string, KwLook>
        {
            ["meadows"] = KwLook.Iron,
            ["blackforest"] = KwLook.Bronze,
            ["swamp"] = KwLook.Iron,
            ["mountains"] = KwLook.Silver,
            ["plains"] = KwLook.BlackMetal,
            ["mistlands"] = KwLook.BlackMetal,
            ["ashlands"] = KwLook.Flametal,
        };

        /// <summary>Draws every fitting, replacing whatever an older piling put there.</summary>
        public static void Draw(Transform parent, IEnumerable<KwRigTie> ties, string name = Name)
        {
            Transform old = parent.Find(name);
            if (old != null)
            {
                // Destroy only takes effect at the end of the frame; renaming first keeps a later
                // Find by the same name from returning the dying holder.
                old.name = name + "_gone";
                UnityEngine.Object.Destroy(old.gameObject);
            }
            // The old fittings are cleared even when ship bodies are not drawn, so nothing stale
            // is left.
            if (!KwShipBody.Drawn)
                return;
            GameObject holder = new GameObject(name) { layer = parent.gameObject.layer };
            holder.transform.SetParent(parent, false);
            foreach ((Mesh mesh, Material look) in Meshes(ties))
                Part(holder.transform, mesh, look);
        }

        /// <summary>
        /// The fittings' meshes and the materials they draw in — one per material a fitting is made
        /// from, the same four every fitting takes on the boat's tier (the wood, the metal, the
        /// matching blackmetal, and rope). Empty meshes are destroyed and left out.
        /// </summary>
        public static List<(Mesh mesh, Material look)> Meshes(IEnumerable<KwRigTie> ties)
        {
            var meshes = new List<(Mesh, Material)>();
            var builders = new Dictionary<string, MeshBuilder[]>();
            foreach (KwRigTie tie in ties)
            {
                // One set of four builders per tier id, so fittings of different tiers never share
                // a mesh or material.
                if (!builders.TryGetValue(tie.Tier.Id, out MeshBuilder[] these))
                    builders[tie.Tier.Id] = these = new[]
                    {
                        new MeshBuilder(Vector3.zero), new MeshBuilder(Vector3.zero),
                        new MeshBuilder(Vector3.zero), new MeshBuilder(Vector3.zero)
                    };
                KwTieShapes.Draw(tie, these[0], these[1], these[2], these[3]);
            }
            foreach (KeyValuePair<string, MeshBuilder[]> e in builders)
            {
                Material[] looks = Looks(KwBiomeTiers.Of(e.Key));
                // The four builders line up with the four looks by index: wood, metal, blackmetal,
                // rope.
                for (int i = 0; i < looks.Length; i++)
                {
                    Mesh mesh = e.Value[i].ToMesh("kw_tie_" + i);
                    // A tier with, say, only eyebolts fills just the metal builder; the other
                    // three empty meshes are destroyed rather than drawn.
                    if (mesh.vertexCount > 0)
                        meshes.Add((mesh, looks[i]));
                    else
                        UnityEngine.Object.Destroy(mesh);
                }
            }
            return meshes;
        }

        /// <summary>The wood, the metal, the matching blackmetal, and rope — the order every
        /// fitting's faces already point, see <see cref="KwTieShapes"/>.</summary>
        private static Material[] Looks(KwBiomeTier tier)
        {
            // Deck wood falls back to the planks material when the tier has no deck look of its
            // own.
            return new[]
            {
                KwBiomeLooks.For(KwPart.Deck, tier) ?? KwPrefabs.Planks,
                KwTierMaterials.Of(Metals.TryGetValue(tier.Id, out KwLook metal) ? metal : KwLook.BlackMetal),
                KwTierMaterials.Of(KwLook.BlackMetal),
                KwSailCloth.Rope
            };
        }

        /// <summary>One material's mesh as a part of its own, casting no shadow.</summary>
        private static void Part(Transform holder, Mesh mesh, Material look)
        {
            var part = new GameObject("tie") { layer = holder.gameObject.layer };
            part.transform.SetParent(holder, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // A null material leaves the renderer's default in place rather than assigning null.
            if (look != null)
                renderer.sharedMaterial = look;
            // Marks the part as owning its generated mesh.
            part.AddComponent<KwMeshOwner>();
        }
    }
}
