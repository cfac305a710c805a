using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Hatch pieces "KW_hatch_&lt;size&gt;": a frame set into a deck with one lid,
    /// or two for the large one, so a player goes up and down between decks.
    ///
    /// The hole in the deck is cut by <see cref="KwHatchCover"/>, which each
    /// hatch carries with its opening and its leaves.
    /// </summary>
    public static class KwHatch
    {
        public const string Prefix = "KW_hatch_";
        private static readonly Dictionary<string, Vector2> Openings =
            new Dictionary<string, Vector2>
            {
                ["small"] = new Vector2(1f, 1f),
                ["medium"] = new Vector2(1.5f, 1.5f),
                ["large"] = new Vector2(3f, 2f),
            };

        /// <summary>How far the rim stands out past the opening.</summary>
        public const float Rim = 0.1f;

        /// <summary>How far the rim stands above the deck.</summary>
        public const float Above = 0.15f;

        /// <summary>How far the frame reaches down below the deck.</summary>
        public const float Below = 0.12f;

        /// <summary>How thick a lid is.</summary>
        public const float Lid = 0.05f;

        public static IEnumerable<KwDef> All()
        {
            yield return Def("small", "Hatch, small (1 × 1 m opening)",
                Openings["small"], doors: false);
            yield return Def("medium", "Hatch, medium (1.5 × 1.5 m opening)",
                Openings["medium"], doors: false);
            yield return Def("large", "Hatch, large (3 × 2 m opening, two doors)",
                Openings["large"], doors: true);
        }

        /// <summary>The opening of a hatch's prefab, or none.</summary>
        public static Vector2? Opening(string prefab)
        {
            return prefab.StartsWith(Prefix, StringComparison.Ordinal)
                && Openings.TryGetValue(prefab.Substring(Prefix.Length),
                    out Vector2 opening)
                    ? opening
                    : (Vector2?)null;
        }

        private static KwDef Def(string size, string label, Vector2 opening, bool doors)
        {
            return new KwDef(Prefix + size, label, "fitting")
            {
                Wood = true,
                Shape = b => Coaming(b, opening),
                Setup = prefab => Setup(prefab, opening, doors),
            };
        }

        private static void Setup(GameObject prefab, Vector2 opening, bool doors)
        {
            // The lids turn about their hinges; the frame is the piece's own mesh.
            float width = opening.x / 2f + Rim;
            // Half extents include the rim, so the lids cover the opening and the rim round it: a
            // 1 m opening gives 0.6 each way.
            float height = opening.y / 2f + Rim;
            if (doors)
            {
                // Two doors hinge on the far edges and meet in the middle: each spans the full
                // width and half the length.
                Leaf(prefab, "leaf0", new Vector3(0f, height, Above),
                    new Vector3(-width, -height, 0f), new Vector3(width, 0f, Lid));
                Leaf(prefab, "leaf1", new Vector3(0f, -height, Above),
                    new Vector3(-width, 0f, 0f), new Vector3(width, height, Lid));
            }
            else
            {
                // One lid, hinged along one edge.
                Leaf(prefab, "leaf0", new Vector3(-width, 0f, Above),
                    new Vector3(0f, -height, 0f), new Vector3(2f * width, height, Lid));
            }

            // The cover reads the leaves by the names "leaf0" and "leaf1", so these names and this
            // order must stay as they are.
            KwHatchCover cover = prefab.AddComponent<KwHatchCover>();
            cover.Opening = opening;
            cover.Doors = doors;

            prefab.GetComponent<Piece>().m_description =
                "Place on a deck: the deck opens under it. E opens and shuts it; "
                + "hang a ladder from it with the ladder tool.";
        }

        /// <summary>The frame the hatch is set in: four boards round the opening,
        /// from just below the deck to just above it.</summary>
        private static void Coaming(MeshBuilder builder, Vector2 opening)
        {
            float halfWidth = opening.x / 2f;
            float halfLength = opening.y / 2f;
            foreach (float side in new[] { -1f, 1f })
            {
                // On the + side the board starts at the opening's edge; on the - side it ends
                // there, so both boards lie outside the opening.
                float outer = side > 0f ? halfWidth : -halfWidth - Rim;
                float inner = side > 0f ? halfLength : -halfLength - Rim;
                // The side boards run the whole length with the rim, covering the corners; the end
                // boards below fit between them.
                Solid.Box(builder,
                    new Vector3(outer, -halfLength - Rim, -Below),
                    new Vector3(outer + Rim, halfLength + Rim, Above));
                Solid.Box(builder,
                    new Vector3(-halfWidth, inner, -Below),
                    new Vector3(halfWidth, inner + Rim, Above));
            }
        }

        private static void Leaf(GameObject prefab, string name, Vector3 hinge,
            Vector3 min, Vector3 max)
        {
            GameObject leaf = new GameObject(name)
            {
                layer = prefab.layer,
            };
            leaf.transform.SetParent(prefab.transform, false);
            // The hinge is in the kit's axes; the mesh below is built round the hinge, so the lid
            // turns about it.
            leaf.transform.localPosition = KwMesh.ToUnity(hinge);

            MeshBuilder builder = new MeshBuilder(Vector3.zero);
            Solid.Box(builder, min, max);
            // Two strapping bars across the lid, just proud of its face: they
            // read as where the boards are bound together.
            foreach (float fraction in new[] { 0.2f, 0.8f })
            {
                // The bars sit a fifth of the way in from each end; the 4 cm inset keeps them
                // clear of the lid's edges.
                float at = Mathf.Lerp(min.x, max.x, fraction);
                Solid.Box(builder,
                    new Vector3(at - Lid, min.y + 0.04f, max.z),
                    new Vector3(at + Lid, max.y - 0.04f, max.z + 0.03f));
            }

            leaf.AddComponent<MeshFilter>().sharedMesh =
                builder.ToMesh(prefab.name + "_" + name);
            MeshRenderer renderer = leaf.AddComponent<MeshRenderer>();
            // Without the planks material the lid keeps the renderer's default.
            if (KwPrefabs.Planks != null)
            {
                renderer.sharedMaterial = KwPrefabs.Planks;
            }

            // A collider over the whole lid, so a player can walk on it when shut.
            Vector3 lower = KwMesh.ToUnity(min);
            Vector3 upper = KwMesh.ToUnity(max);
            BoxCollider box = leaf.AddComponent<BoxCollider>();
            // The corners are converted first, since the axes swap; Abs keeps the size positive
            // whichever way they flip.
            box.center = (lower + upper) / 2f;
            box.size = new Vector3(Mathf.Abs(upper.x - lower.x),
                Mathf.Abs(upper.y - lower.y), Mathf.Abs(upper.z - lower.z));
        }
    }
}
