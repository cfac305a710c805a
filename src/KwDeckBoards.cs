/*
 * Boards a deck by cutting its outline into pieces, cutting each piece across into bands, and
 * cutting each band along into runs. Bands come from the layout and repeat every 128 texels, at 32
 * texels per metre. Runs are built once per global band index and cached for the whole deck. Every
 * piece that a band crosses therefore cuts the same runs, so joints stay in line on both sides of
 * a hatch. Each run comes from a hash of the seed, the band and the run's index, and Seed derives
 * that seed from a ship definition's deck heights and size.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Lays a deck as boards. The outline is cut into bands across the deck, and each band is cut into runs whose lengths come from
    // the layout. The runs are seeded, so the same deck always gets the same boards. Each board gets a top face and an underside
    // 8 cm below it.
    public sealed class KwDeckBoards
    {
        /// <summary>
        /// Tolerance in metres: bands and runs that overlap a piece by no more than this are
        /// skipped.
        /// </summary>
        private const float Tiny = 1e-05f;
        private readonly MeshBuilder builder;
        private readonly KwDeckLayout layout;
        /// <summary>
        /// Deck height at a position along the deck, used for every corner of the top face.
        /// </summary>
        private readonly Func<float, float> z;
        /// <summary>
        /// The deck's along extent; runs are always laid from x0 until they reach x1, whichever
        /// piece is being boarded.
        /// </summary>
        private readonly float x0;
        private readonly float x1;
        private readonly int seed;
        /// <summary>
        /// Runs by global band index, filled on first use by Runs and reused by every later piece
        /// in that band.
        /// </summary>
        private readonly Dictionary<int, List<Run>> runs = new Dictionary<int, List<Run>>();

        private KwDeckBoards(
            MeshBuilder builder,
            KwDeckLayout layout,
            Func<float, float> z,
            List<Vector2> edge,
            int seed)
        {
            this.builder = builder;
            this.layout = layout;
            this.z = z;
            this.seed = seed;
            x0 = edge[0].x;
            x1 = edge[edge.Count - 1].x;
        }

        // The deck's outline with the hatch holes taken out of it, boarded.
        public static void Lay(
            MeshBuilder builder,
            List<Vector2> edge,
            Func<float, float> z,
            List<Rect> holes,
            KwDeckLayout layout,
            int seed)
            => Lay(builder, KwDeckHoles.Pieces(edge, holes), edge[0].x, edge[edge.Count - 1].x, z, layout, seed);

        // Boards the given pieces of a deck that runs from x0 to x1.
        public static void Lay(
            MeshBuilder builder,
            List<(float A, float C, Vector2 Left, Vector2 Right)> pieces,
            float x0,
            float x1,
            Func<float, float> z,
            KwDeckLayout layout,
            int seed)
        {
            // A two-point edge only carries the deck's along extent into the constructor.
            KwDeckBoards deck = new KwDeckBoards(
                builder,
                layout,
                z,
                new List<Vector2>
                {
                    new Vector2(x0, 0f),
                    new Vector2(x1, 0f)
                },
                seed);
            foreach ((float a, float c, Vector2 left, Vector2 right) in pieces)
            {
                // Corners run along the low side, then back along the high side; piece[0].x and
                // piece[1].x give Band the piece's along range.
                List<Vector2> piece = new List<Vector2>
                {
                    new Vector2(a, left.x),
                    new Vector2(c, right.x),
                    new Vector2(c, right.y),
                    new Vector2(a, left.y)
                };
                // The widest span across over both ends picks the bands that may touch the piece;
                // Band then clips each band to the piece's slanted sides.
                float outer = Mathf.Min(left.x, right.x);
                float inner = Mathf.Max(left.y, right.y);
                foreach (int g in deck.Bands(outer, inner))
                {
                    deck.Band(piece, g);
                }
            }
        }

        public static int Seed(KwDef def)
        {
            IReadOnlyList<Station> stations = def.Stations;
            Vector2[] halves = stations[0].Half;
            // NaN means there is no separate end height, so the start height stands in.
            float deckZEnd = float.IsNaN(def.DeckZEnd) ? def.DeckZ : def.DeckZEnd;
            // Values enter as whole centimetres, so float noise below that leaves the seed
            // unchanged; the second hash folds in the deck length and the x of the last point in
            // the first station's Half list.
            int seed = (int)KwDeckBoards.Hash(KwDeckBoards.Cm(def.DeckZ), KwDeckBoards.Cm(deckZEnd), def.Seed);
            return (int)KwDeckBoards.Hash(KwDeckBoards.Cm(stations[stations.Count - 1].X - stations[0].X), KwDeckBoards.Cm(halves[halves.Length - 1].x), seed);
        }

        /// <summary>
        /// Nearest centimetre, e.g. 1.234 m gives 123.
        /// </summary>
        private static int Cm(float metres) => Mathf.RoundToInt(metres * 100f);

        private IEnumerable<int> Bands(float lo, float hi)
        {
            // A tile spans 128 texels at 32 per metre, so 4 m; lo = -2.5 gives floor(-0.625) =
            // tile -1.
            int first = Mathf.FloorToInt(lo * 32f / 128f);
            int last = Mathf.FloorToInt(hi * 32f / 128f);
            for (int tile = first; tile <= last; tile++)
            {
                for (int i = 0; i < layout.Bands; i++)
                {
                    (float from, float to) = Across(tile * layout.Bands + i);
                    if (to <= lo + Tiny || from >= hi - Tiny)
                    {
                        continue;
                    }
                    // Global index: the tile times the bands per tile, plus the band within the
                    // tile; it is negative for tiles below zero.
                    yield return tile * layout.Bands + i;
                }
            }
        }

        private (float from, float to) Across(int g)
        {
            // Floor keeps negative indices in the right tile; with 16 bands, g = -3 is tile -1,
            // band 13, and band (104, 112) there gives (-0.75, -0.5) m.
            int tile = Mathf.FloorToInt(g / (float)layout.Bands);
            (int from, int to) = layout.Band(g - tile * layout.Bands);
            return ((tile * 128f + from) / 32f, (tile * 128f + to) / 32f);
        }

        private void Band(List<Vector2> piece, int g)
        {
            (float from, float to) = Across(g);
            // Side 1 keeps y >= from and side -1 keeps y <= to.
            List<Vector2> band = Clip(Clip(piece, 1, from, 1f), 1, to, -1f);
            // The band misses the piece or leaves only a line.
            if (band.Count < 3)
            {
                return;
            }
            float lo = piece[0].x;
            float hi = piece[1].x;
            foreach (Run run in Runs(g))
            {
                if (run.To <= lo + Tiny || run.From >= hi - Tiny)
                {
                    continue;
                }
                // The run is clipped along x, so a run past the piece's ends is cut back to them.
                Board(Clip(Clip(band, 0, run.From, 1f), 0, run.To, -1f), run);
            }
        }

        private List<Run> Runs(int g)
        {
            if (runs.TryGetValue(g, out List<Run> laid))
            {
                return laid;
            }
            // Stored before filling, so any later call for g returns this same list.
            runs[g] = laid = new List<Run>();
            // Band within its tile, floored as in Across so negative g wraps correctly; the
            // layout's per-band rules use this.
            int mod = g - Mathf.FloorToInt(g / (float)layout.Bands) * layout.Bands;
            // Deck length in texels, rounded up so the last run reaches x1.
            int width = Mathf.CeilToInt((x1 - x0) * 32f);
            // The first run starts at a multiple of Step at or before x0, varying with the band;
            // e.g. Longest 128 and Step 16 give one of 0, -16 … -112.
            int at = -(int)(KwDeckBoards.Hash(seed, g, -1) % (uint)(layout.Longest / layout.Step)) * layout.Step;
            int index = 0;
            while (at < width)
            {
                (int length, int shift, bool flip) = layout.Pick(KwDeckBoards.Hash(seed, g, index), mod, at);
                // Run ends are in metres from x0; at stays in texels, which Pick uses to place the
                // texture.
                laid.Add(new Run(x0 + at / 32f, x0 + (at + length) / 32f, shift, flip));
                at += length;
                index++;
            }
            return laid;
        }

        private void Board(List<Vector2> outline, Run run)
        {
            List<Vector2> corners = KwDeckBoards.Tidy(outline);
            float area = KwDeckBoards.Area(corners);
            // Drops the sliver left when clips reduce a board to a line or a point.
            if (corners.Count < 3 || Mathf.Abs(area) < 1e-06f)
            {
                return;
            }
            // Corners are turned anticlockwise so every top face has the same winding.
            if (area < 0f)
            {
                corners.Reverse();
            }
            List<Vector3> points = corners.ConvertAll(p => new Vector3(p.x, p.y, z(p.x)));
            List<Vector2> map = corners.ConvertAll(p => KwUv.Board(p, x0, run.Shift, run.Flip));
            builder.Face(points, map);
            // Reversing both the corners and the uv list turns the underside to face the other way
            // while each uv stays with its corner.
            List<Vector3> under = points.ConvertAll(p => p - new Vector3(0f, 0f, 0.08f));
            under.Reverse();
            map.Reverse();
            builder.Face(under, map);
        }

        // Keeps what stands on one side of the line where the given coordinate equals the value.
        private static List<Vector2> Clip(List<Vector2> outline, int axis, float value, float side)
        {
            List<Vector2> kept = new List<Vector2>();
            for (int i = 0; i < outline.Count; i++)
            {
                Vector2 a = outline[i];
                Vector2 b = outline[(i + 1) % outline.Count];
                // Zero or more means kept; side chooses which half that is.
                float keepA = side * (a[axis] - value);
                float keepB = side * (b[axis] - value);
                if (keepA >= 0f)
                {
                    kept.Add(a);
                }
                // The signs differ here, so keepA - keepB is never zero.
                if ((keepA >= 0f) != (keepB >= 0f))
                {
                    Vector2 cut = Vector2.Lerp(a, b, keepA / (keepA - keepB));
                    // Snaps the cut exactly onto the line, so boards meeting there share the
                    // coordinate despite rounding in Lerp.
                    cut[axis] = value;
                    kept.Add(cut);
                }
            }
            return kept;
        }

        // Drops corners that repeat the one before them, as a clip leaves where a corner lies on the line.
        private static List<Vector2> Tidy(List<Vector2> outline)
        {
            List<Vector2> kept = new List<Vector2>();
            foreach (Vector2 p in outline)
            {
                // A squared distance of 1e-10 means points within about 1e-5 m count as repeats.
                if (kept.Count == 0 || (p - kept[kept.Count - 1]).sqrMagnitude > 9.9999999999999995E-11f)
                {
                    kept.Add(p);
                }
            }
            // Trailing corners that repeat the first are dropped too, because the outline closes
            // on itself.
            while (kept.Count > 1 && (kept[0] - kept[kept.Count - 1]).sqrMagnitude <= 9.9999999999999995E-11f)
            {
                kept.RemoveAt(kept.Count - 1);
            }
            return kept;
        }

        // Signed area, positive when the corners run anticlockwise.
        private static float Area(List<Vector2> corners)
        {
            float twice = 0f;
            for (int i = 0; i < corners.Count; i++)
            {
                Vector2 a = corners[i];
                Vector2 b = corners[(i + 1) % corners.Count];
                twice += a.x * b.y - b.x * a.y;
            }
            return twice / 2f;
        }

        private static uint Hash(int a, int b, int c)
        {
            // Mixes the three inputs with multiplies, xors and shifts; equal inputs always give
            // equal output, which Seed and Runs rely on for repeatable boards.
            int h = a * -1640531535 ^ b * -2048144777 ^ c * -1028477379;
            h = (h ^ (int)((uint)h >> 15)) * 739982445;
            h = (h ^ (int)((uint)h >> 12)) * 695872825;
            return (uint)(h ^ (int)((uint)h >> 15));
        }

        // One board along a band: where it starts and ends, and how its texture is placed.
        private readonly struct Run
        {
            public Run(float from, float to, int shift, bool flip)
            {
                From = from;
                To = to;
                Shift = shift;
                Flip = flip;
            }

            public float From { get; }
            public float To { get; }
            public int Shift { get; }
            public bool Flip { get; }
        }
    }
}
