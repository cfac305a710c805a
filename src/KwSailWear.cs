using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // What old use does to a piece of cloth: stains, patches and a slit,
    // holes, and torn edges. Each mark is stamped from a seed, so every sail
    // wears unlike and stays the way it wore.
    public static class KwSailWear
    {
        // The worn cloth.
        public const string Cloth = "rawhide";

        // Whether a cloth is the worn one.
        public static bool Worn(string cloth)
        {
            return cloth == Cloth;
        }

        // The sail as it comes back from the painter, given the weave pattern
        // it was painted with: each texel passed through the wear.
        public static Color32[] Wear(Color32[] painted, Color32[] own, int size, KwSailFrame frame)
        {
            var plan = KwWearPlan.Of(frame);
            var result = new Color32[painted.Length];
            for (var j = 0; j < size; j++)
            {
                for (var i = 0; i < size; i++)
                {
                    // Each texel is read at its centre, so texel 0 of 4 sits at 0.125.
                    var on = frame.On((i + 0.5f) / size, (j + 0.5f) / size);
                    result[j * size + i] = plan.Texel(painted[j * size + i], new KwWearTexel(own, size, i, j, on));
                }
            }

            return result;
        }
    }

    // What a texel shows: the weave, the way to read it here, and the sail.
    internal readonly struct KwWearTexel
    {
        public KwWearTexel(Color32[] own, int size, int i, int j, Vector2 on)
        {
            Own = own;
            Size = size;
            I = i;
            J = j;
            On = on;
        }

        public Color32[] Own { get; }
        public int Size { get; }
        public int I { get; }
        public int J { get; }
        public Vector2 On { get; }

        public Color32 OwnAt(int dx, int dy)
        {
            // This wraps past the far edge; offsets must not be negative, since % keeps a negative
            // sign.
            return Own[((J + dy) % Size) * Size + ((I + dx) % Size)];
        }
    }

    // One sail's wear laid out once: where each mark falls, worked out from the
    // sail's own corners so it stays on the cloth, and each one's seed. Kept
    // whole, it wears the texels in any order.
    internal sealed class KwWearPlan
    {
        // The slit's direction and length, running from the first patch.
        private const float SlitTurn = -20f;
        private const float SlitLength = 0.24f;

        private readonly List<KwWearStain> stains = new List<KwWearStain>();
        private readonly List<KwWearPatch> patches = new List<KwWearPatch>();
        private readonly List<KwWearHole> holes = new List<KwWearHole>();
        private readonly List<KwWearEdge> edges = new List<KwWearEdge>();
        private KwWearSlit slit;

        private static readonly (float, float, float, float, int)[] StainAt =
        {
            (0.45f, 0.20f, 0.13f, 0.20f, 0),
            (0.62f, 0.86f, 0.10f, 0.18f, 0),
            (0.13f, 0.58f, 0.08f, 0.15f, 1),
            (0.66f, 0.48f, 0.15f, 0.13f, 2),
            (0.30f, 0.82f, 0.09f, 0.14f, 2),
            (0.90f, 0.14f, 0.08f, 0.16f, 0)
        };

        private static readonly (float, float, float, float, float)[] HoleAt =
        {
            (0.34f, 0.46f, 0.060f, 1.35f, 25f),
            (0.71f, 0.70f, 0.040f, 1.15f, -35f),
            (0.60f, 0.21f, 0.030f, 1.50f, 70f),
            (0.20f, 0.78f, 0.024f, 1.20f, 5f),
            (0.87f, 0.40f, 0.021f, 1.60f, 100f),
            (0.50f, 0.63f, 0.016f, 1.10f, 40f)
        };

        // Patches: a place, a place to fall back on, a size, a turn and a tint.
        private static readonly (float, float, float, float, float, float, float, Vector3)[] PatchAt =
        {
            (0.16f, 0.24f, 0.42f, 0.28f, 0.075f, 0.056f, 7f, new Vector3(1.3f, 1.2f, 1.02f)),
            (0.82f, 0.86f, 0.82f, 0.86f, 0.050f, 0.042f, -11f, new Vector3(0.8f, 0.74f, 0.68f))
        };

        public static KwWearPlan Of(KwSailFrame frame)
        {
            var outline = frame.Corners;
            // The corners mapped onto the texture, where patches, holes and edges are measured.
            var mapped = Array.ConvertAll(outline, c => frame.On(c.x, c.y));
            // Marks scale with the sail's least extent, held between 0.55 and 1, so a small sail
            // does not lose them all.
            var least = Mathf.Clamp(frame.Least, 0.55f, 1f);
            Func<float, float, Vector2> at = (s, t) => Place(frame, outline, s, t);
            var plan = new KwWearPlan();
            // Patches must be sewn before holes, since a hole's room is measured against every
            // patch, and the slit starts at the first patch.
            plan.Stain(at, least);
            plan.Sew(at, mapped, least);
            plan.Hole(at, mapped, least);
            plan.Tear(mapped, frame.Shape == 0, least);

            return plan;
        }

        // One texel through every mark: stains, the slit and patches tint it,
        // holes and torn edges shade it or cut it away.
        public Color32 Texel(Color32 colour, KwWearTexel texel)
        {
            // Tints go stains, slit, then patches, so a patch covers a stain beneath it.
            foreach (var stain in stains) { colour = stain.Over(colour, texel.On); }
            if (slit != null) { colour = slit.Over(colour, texel.On); }
            foreach (var patch in patches) { colour = patch.Over(colour, texel); }

            var shade = 1f;
            var cut = false;
            foreach (var hole in holes) { cut |= hole.Cut(texel, ref shade); }
            foreach (var edge in edges) { cut |= edge.Cut(texel, ref shade); }

            // A texel cut by any hole or edge has alpha 0; the others keep theirs.
            return KwWearNoise.Shade(colour, new Vector3(shade, shade, shade), cut ? (byte)0 : colour.a);
        }

        // A place given along and up the sail's own corners, on the texture.
        private static Vector2 Place(KwSailFrame frame, Vector2[] corners, float s, float t)
        {
            // Three corners are read as a triangle that closes toward the third as t grows; four
            // are read bilinearly.
            var local = corners.Length == 3
                ? corners[0] + s * (1f - t) * (corners[1] - corners[0]) + t * (corners[2] - corners[0])
                : Vector2.Lerp(Vector2.Lerp(corners[0], corners[1], s), Vector2.Lerp(corners[3], corners[2], s), t);
            return frame.On(local.x, local.y);
        }

        private void Stain(Func<float, float, Vector2> at, float k)
        {
            for (var i = 0; i < StainAt.Length; i++)
            {
                var (s, t, radius, depth, klass) = StainAt[i];
                // Each stain has its own seed (701, 714, …), so no two look alike and each redraws
                // the same.
                stains.Add(new KwWearStain(at(s, t), radius * k, depth, klass, 701 + 13 * i));
            }
        }

        // A patch whose place does not hold it is moved to its other place,
        // shrunk to fit there, and left out if it still does not fit; the slit
        // runs from the first patch sewn.
        private void Sew(Func<float, float, Vector2> at, Vector2[] outline, float k)
        {
            for (var i = 0; i < PatchAt.Length; i++)
            {
                var (s, t, fs, ft, width, height, turn, rgb) = PatchAt[i];
                var half = new Vector2(width, height) * k;
                var centre = at(s, t);
                // A patch filling more than 0.6 of the room at its first place stays there;
                // otherwise it tries its fallback.
                if (Fit(outline, centre, half) <= 0.6f) { centre = at(fs, ft); }
                var fit = Fit(outline, centre, half);
                // A patch is shrunk by its fit, e.g. a fit of 0.8 sews it at four fifths of its
                // size.
                if (fit > 0.6f) { patches.Add(KwWearPatch.Of(centre, half * fit, turn, rgb, 501 + 29 * i)); }
            }

            if (patches.Count == 0) { return; }

            var direction = new Vector2(Mathf.Cos(SlitTurn * Mathf.Deg2Rad), Mathf.Sin(SlitTurn * Mathf.Deg2Rad));
            slit = KwWearSlit.Of(patches[0].Centre, direction, SlitLength * k, outline, 601);
        }

        private static float Fit(Vector2[] outline, Vector2 centre, Vector2 half)
        {
            // Fit is the room from centre to outline, less a 0.02 margin, over 1.2 times the half
            // diagonal, capped at 1.
            return Mathf.Min(1f, (KwSailFrame.Inside(outline, centre) - 0.02f) / (1.2f * half.magnitude));
        }

        // A hole shrinks to the room around it, up to its full size, and is
        // left out where it would be too small.
        private void Hole(Func<float, float, Vector2> at, Vector2[] outline, float k)
        {
            for (var i = 0; i < HoleAt.Length; i++)
            {
                var (s, t, radius, depth, turn) = HoleAt[i];
                var centre = at(s, t);
                // A hole is limited by its room, e.g. 0.05 of room at depth 1.35 allows 0.05 /
                // 2.39 ≈ 0.021.
                var grown = Mathf.Min(radius * k, Room(outline, centre) / (1.4f * depth + 0.5f));
                // A hole under 0.008 across is left out.
                if (grown >= 0.008f) { holes.Add(new KwWearHole(centre, grown, depth, turn, 101 + 17 * i)); }
            }
        }

        // How far a hole's centre stands off the edge and off every patch.
        private float Room(Vector2[] outline, Vector2 centre)
        {
            var room = KwSailFrame.Inside(outline, centre) - 0.015f;
            // A hole keeps clear of each patch's reach as well as of the edge.
            foreach (var patch in patches) { room = Mathf.Min(room, (centre - patch.Centre).magnitude - patch.Reach); }

            return room;
        }

        // The torn edges: on a square every side but the third, on any other
        // shape only the second.
        private void Tear(Vector2[] outline, bool square, float k)
        {
            for (var i = 0; i < outline.Length; i++)
            {
                // A square (shape 0) tears on sides 0, 1 and 3; any other shape only on side 1.
                if (square ? i != 2 : i == 1)
                {
                    // The last side runs from the last corner back to the first.
                    edges.Add(new KwWearEdge(outline[i], outline[(i + 1) % outline.Length], k, 301 + 23 * i));
                }
            }
        }
    }
}
