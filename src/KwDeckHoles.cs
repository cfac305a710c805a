/*
 * Turns the hatches standing on a deck into boxes in deck coordinates, then splits the deck's
 * outline around them. The outline is cut along its length at every bend and at both ends of every
 * hole. Each strip between cuts is split across at the holes that cover it. Each resulting piece
 * records its lower and upper sides at both ends, where an edge y is a half-width and the deck
 * spans -w to w. Slab and KwDeckBoards.Lay both build from these pieces, so both leave the same
 * openings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    // Where a standing hatch comes out of the deck, as the flat area it leaves, so nothing is boarded through it.
    public static class KwDeckHoles
    {
        private const float Level = 0.3f;    // metres off the deck a hatch may stand and still cut it
        /// <summary>
        /// Cuts closer together than this merge, and pieces narrower than this at both ends are
        /// dropped.
        /// </summary>
        private const float Tiny = 1e-4f;
        /// <summary>
        /// Takes every hatch cover's world position and corners, and maps them into the deck
        /// transform's local space.
        /// </summary>
        public static List<Rect> For(Transform deck, KwDef def)
            => Of(
                deck.InverseTransformPoint,
                def,
                KwHatchCover.All.Select(h => (h.transform.position, h.Corners())));

        // Each hatch that stands on the deck, as the box its corners make in deck coordinates.
        public static List<Rect> Of(
            Func<Vector3, Vector3> toDeck,
            KwDef def,
            IEnumerable<(Vector3 Center, Vector3[] Space)> hatches)
        {
            List<Rect> holes = new List<Rect>();
            Func<float, float> heightAt = KwMesh.DeckHeight(def);
            float from = def.Stations[0].X;
            float to = def.Stations[def.Stations.Count - 1].X;
            foreach ((Vector3 center, Vector3[] space) in hatches)
            {
                Vector3 local = KwMesh.ToKit(toDeck(center));
                // Clamping x lets a hatch just past either end compare against the deck height
                // there; a hatch more than Level above or below that height is skipped.
                if (Mathf.Abs(local.z - heightAt(Mathf.Clamp(local.x, from, to))) > Level)
                {
                    continue;
                }
                Rect box = KwDeckHoles.Box(toDeck, space);
                // Only boxes that overlap the deck's along range are kept.
                if (box.xMax > from && box.xMin < to)
                {
                    holes.Add(box);
                }
            }
            return holes;
        }

        private static Rect Box(Func<Vector3, Vector3> toDeck, Vector3[] corners)
        {
            // Starting from infinities lets the first corner set both bounds.
            Vector2 low = Vector2.positiveInfinity;
            Vector2 high = Vector2.negativeInfinity;
            foreach (Vector3 world in corners)
            {
                Vector3 local = KwMesh.ToKit(toDeck(world));
                low = Vector2.Min(low, new Vector2(local.x, local.y));
                high = Vector2.Max(high, new Vector2(local.x, local.y));
            }
            return Rect.MinMaxRect(low.x, low.y, high.x, high.y);
        }

        // The deck's top with the holes left open: filled slabs, or only their edges when the deck is boarded.
        public static void Slab(
            MeshBuilder b,
            List<Vector2> edge,
            Func<float, float> z,
            List<Rect> holes,
            Func<Vector3, Vector2> uv,
            bool boards = false)
        {
            // outer holds the piece's lower and upper sides at from, and inner holds them at to.
            foreach ((float from, float to, Vector2 outer, Vector2 inner) in KwDeckHoles.Pieces(edge, holes))
            {
                List<Vector3> rim = new List<Vector3>
                {
                    new Vector3(from, outer.x, z(from)),
                    new Vector3(to, inner.x, z(to)),
                    new Vector3(to, inner.y, z(to)),
                    new Vector3(from, outer.y, z(from))
                };
                if (boards)
                {
                    KwPlanks.DeckEdges(b, rim, uv);
                }
                else
                {
                    b.Polygon(rim, rim.ConvertAll(p => uv(p)));
                    KwPlanks.DeckSlab(b, rim, uv);
                }
            }
        }

        // The outline cut into pieces around the holes, each with its extent across the deck at both ends.
        public static List<(float A, float C, Vector2 Left, Vector2 Right)> Pieces(
            List<Vector2> edge,
            List<Rect> holes)
        {
            List<(float A, float C, Vector2 Left, Vector2 Right)> pieces = new List<(float, float, Vector2, Vector2)>();
            List<float> cuts = KwDeckHoles.Cuts(edge, holes);
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                Strip(pieces, edge, holes, cuts[i], cuts[i + 1]);
            }
            return pieces;
        }

        // Every position where the outline bends or a hole opens or closes, sorted and without near repeats.
        private static List<float> Cuts(List<Vector2> edge, List<Rect> holes)
        {
            float from = edge[0].x;
            float to = edge[edge.Count - 1].x;
            List<float> xs = edge.Select(p => p.x).ToList();
            foreach (Rect hole in holes)
            {
                // Clamped, so a hole past either end cuts at that end instead.
                xs.Add(Mathf.Clamp(hole.xMin, from, to));
                xs.Add(Mathf.Clamp(hole.xMax, from, to));
            }
            xs.Sort();
            List<float> unique = new List<float>();
            foreach (float x in xs)
            {
                // Each value is compared with the last kept one, so 0, 0.00006, 0.00012 keeps 0
                // and 0.00012.
                if (unique.Count == 0 || x - unique[unique.Count - 1] > Tiny)
                {
                    unique.Add(x);
                }
            }
            return unique;
        }

        // Splits a strip across the deck at the holes that cover its middle.
        private static void Strip(List<(float A, float C, Vector2 Left, Vector2 Right)> pieces, List<Vector2> edge, List<Rect> holes, float a, float c)
        {
            float mid = (a + c) / 2f;
            float side = KwDeckHoles.Width(edge, a);
            float end = KwDeckHoles.Width(edge, c);
            // Every hole end is a cut, so a hole covering the midpoint spans the whole strip; the
            // holes are taken from the low side upward.
            List<Rect> inside = System.Linq.Enumerable.ToList(holes.Where(h => h.xMin < mid && h.xMax > mid).OrderBy(h => h.yMin));
            // Null stands for the deck's own lower side.
            float? lo = null;
            foreach (Rect hole in inside)
            {
                KwDeckHoles.Piece(pieces, a, c, side, end, lo, hole.yMin);
                // The max keeps the lower bound from moving back when one hole lies within an
                // earlier one.
                lo = lo.HasValue ? Mathf.Max(lo.Value, hole.yMax) : hole.yMax;
            }
            KwDeckHoles.Piece(pieces, a, c, side, end, lo, null);
        }

        private static void Piece(List<(float A, float C, Vector2 Left, Vector2 Right)> pieces, float a, float c, float wa, float wc, float? lo, float? hi)
        {
            // With w = 2 at both ends and one hole from -0.5 to 0.5, Strip makes the pieces (-2,
            // -0.5) and (0.5, 2).
            float left = Line(lo, -wa, wa);
            float right = Line(lo, -wc, wc);
            // The max keeps the upper side from dropping below the lower one when a hole starts
            // under the bound; such a piece has no width.
            float over = Mathf.Max(left, Line(hi, wa, wa));
            float around = Mathf.Max(right, Line(hi, wc, wc));
            // A piece is kept if it has width at either end, so one that tapers to a point still
            // counts.
            if (over - left >= Tiny || around - right >= Tiny)
            {
                pieces.Add((a, c, new Vector2(left, over), new Vector2(right, around)));
            }
        }

        private static float Line(float? y, float side, float w)
            => y.HasValue ? Mathf.Clamp(y.Value, -w, w) : side;

        private static float Width(List<Vector2> edge, float x)
        {
            // Uses the first segment that ends at or past x; e.g. an edge from (0, 1) to (4, 3)
            // gives 1.5 at x = 1.
            for (int i = 0; i + 1 < edge.Count; i++)
            {
                if (x > edge[i + 1].x + 1e-05f)
                {
                    continue;
                }
                float run = edge[i + 1].x - edge[i].x;
                // A zero-length step takes the later point; Mathf.Lerp clamps t, so an x before
                // the first point gives that point's y.
                return run < 1e-05f ? edge[i + 1].y : Mathf.Lerp(edge[i].y, edge[i + 1].y, (x - edge[i].x) / run);
            }
            // An x past the last point takes the last y.
            return edge[edge.Count - 1].y;
        }
    }
}
