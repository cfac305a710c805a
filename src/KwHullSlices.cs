/*
 * Cuts a blueprint's hull into slices along Z for measuring at a waterline. Rings gathers
 * cross-section outlines from the stations of every planking piece, or builds a two-ring box from
 * the hull's beam, depth and length when fewer than two are found, then sorts them by Z and thins
 * them. Of takes each neighbouring pair of rings, blends their outlines into a middle shape, and
 * records the slice's midpoint, length and breadth at the waterline.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// One slice of the hull between two neighbouring rings: its middle, its length, the blended outline and its breadth.
    public readonly struct KwHullSlice
    {
        public KwHullSlice(float z, float length, Vector2[] shape, float breadth)
            { Z = z; Length = length; Shape = shape; Breadth = breadth; }
        public float Z { get; }
        public float Length { get; }
        public Vector2[] Shape { get; }
        public float Breadth { get; }
    }

    public static class KwHullSlices
    {
        /// <summary>
        /// Thin keeps at most Most + 1 rings, so Of returns at most Most slices.
        /// </summary>
        public const int Most = 40;

        public static List<KwHullSlice> Of(KwBlueprint blueprint, KwBpHull hull, float waterline)
        {
            List<(float Z, Vector2[] Shape)> rings = Rings(blueprint, hull);
            List<KwHullSlice> slices = new List<KwHullSlice>();
            for (int r = 0; r + 1 < rings.Count; r++)
            {
                float length = rings[r + 1].Z - rings[r].Z;
                if (length < 0.01f) continue;
                Vector2[] middle = KwSectionBlend.Middle(rings[r].Shape, rings[r + 1].Shape);
                // The slice sits midway between its rings; rings at Z 1.0 and 1.5 give Z 1.25 and
                // length 0.5.
                slices.Add(new KwHullSlice((rings[r].Z + rings[r + 1].Z) / 2f, length, middle,
                    KwSectionMath.Breadth(middle, waterline)));
            }
            return slices;
        }

        /// The hull's rings front to back: the planking's stations, or a plain box when there are too few.
        public static List<(float Z, Vector2[] Shape)> Rings(KwBlueprint blueprint, KwBpHull hull)
        {
            List<(float Z, Vector2[] Shape)> rings = Sections(blueprint);
            if (rings.Count < 2)
                rings = Box(hull);
            // Sorting must come before Thin, which only compares each ring with the last one kept.
            rings.Sort((a, b) => a.Z.CompareTo(b.Z));
            return Thin(rings);
        }

        private static List<(float Z, Vector2[] Shape)> Sections(KwBlueprint blueprint)
        {
            List<(float Z, Vector2[] Shape)> rings = new List<(float Z, Vector2[] Shape)>();
            foreach ((KwBpPiece piece, string kind, KwSpan span) in KwBpHull.Parts(blueprint))
            {
                if (kind != "planking") continue;
                // Facing is the Z part of the piece's forward direction, so a piece turned
                // backwards (facing -1) lays its stations toward lower Z from its position.
                float facing = (piece.Rotation * Vector3.forward).z;
                foreach (Station station in span.Stations())
                    rings.Add((piece.Position.z + facing * station.X, Outline(station.Half, piece.Position.y)));
            }
            return rings;
        }

        // The half outline mirrored into a whole one, lifted to the piece's height.
        private static Vector2[] Outline(Vector2[] half, float lift)
        {
            Vector2[] whole = new Vector2[half.Length * 2];
            for (int i = 0; i < half.Length; i++)
            {
                whole[i] = new Vector2(half[i].x, half[i].y + lift);
                // The mirrored points fill from the end, so the outline runs along one side and
                // back along the other; half (1,0),(1.2,1) becomes (1,0),(1.2,1),(-1.2,1),(-1,0),
                // each lifted.
                whole[whole.Length - 1 - i] = new Vector2(-half[i].x, half[i].y + lift);
            }
            return whole;
        }

        private static List<(float Z, Vector2[] Shape)> Box(KwBpHull hull)
        {
            float side = hull.Beam / 2f, depth = hull.Depth;
            // A rectangle from y 0 at the bottom to the hull depth at the top, centred on x 0.
            Vector2[] shape = { new Vector2(side, 0f), new Vector2(side, depth), new Vector2(-side, depth), new Vector2(-side, 0f) };
            float middle = hull.Origin.z, half = hull.Length / 2f;
            return new List<(float Z, Vector2[] Shape)> { (middle - half, shape), (middle + half, shape) };
        }

        // Drops rings closer than 0.05 behind the last kept one, then keeps at most Most + 1 evenly picked ones.
        private static List<(float Z, Vector2[] Shape)> Thin(List<(float Z, Vector2[] Shape)> sections)
        {
            List<(float Z, Vector2[] Shape)> kept = new List<(float Z, Vector2[] Shape)>();
            foreach ((float z, Vector2[] shape) in sections)
                if (kept.Count == 0 || z - kept[kept.Count - 1].Z > 0.05f)
                    kept.Add((z, shape));
            if (kept.Count <= Most + 1)
                return kept;
            List<(float Z, Vector2[] Shape)> picked = new List<(float Z, Vector2[] Shape)>();
            for (int i = 0; i <= Most; i++)
                picked.Add(kept[Mathf.RoundToInt(i * (kept.Count - 1) / (float)Most)]);
            return picked;
        }
    }
}
