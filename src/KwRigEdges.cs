using System.Collections.Generic;
using UnityEngine;

// Where a rope may stand off the ship while it climbs the rest of the way to
// make fast: along each hull's sheer and each cabin's eaves, on both sides.
//
// The places worth standing are worked out once, when the ship is read.
namespace Broadside
{
    /// <summary>
    /// The candidate spots where a rope may stand off the hull or a cabin roof before it runs on to
    /// its tie, on both sides of each sheer and each eave.
    /// </summary>
    public static class KwRigEdges
    {
        public static List<KwRigEdge> Of(KwRigShip ship)
        {
            List<KwRigEdge> edges = new List<KwRigEdge>();
            foreach (KwAnchorHull hull in ship.Hull.Hulls)
            {
                foreach (float side in Sides)
                {
                    Sheer(ship, hull, side, edges);
                }
            }

            foreach (KwRigCabin cabin in ship.Cabins)
            {
                foreach (float side in Sides)
                {
                    Roof(ship, cabin, side, edges);
                }
            }

            // Every edge is placed in the frame of the first hull, so Along and Side can be
            // compared across hulls and cabins; a spot on the centreline counts as side 1.
            foreach (KwRigEdge edge in edges)
            {
                KwAnchorPose frame = ship.Frame;
                Vector3 spot = frame.Local(edge.At);
                (edge.Along, edge.Side) = (spot.x, spot.y >= 0f ? 1f : -1f);
            }

            return edges;
        }

        private static void Sheer(KwRigShip ship, KwAnchorHull hull, float side, List<KwRigEdge> edges)
        {
            KwBiomeTier tier = KwBiomeTiers.Of(hull.Piece.Data);
            // Candidates start Inset in and then fall every Step, stopping short of To: a sheer
            // from 0 to 1 gives spots at 0.05, 0.15 and so on up to 0.95.
            for (float x = hull.From + Inset; x < hull.To; x += Step)
            {
                Vector2 spot = hull.Sheer(x);
                Vector3 at = hull.Pose.Out(new Vector3(x, side * spot.x, spot.y));
                // A sheer narrower than Narrowest gives no foothold, and a spot under another
                // cabin or inside another hull is not a place a rope can stand.
                if (spot.x < Narrowest || Covered(ship, hull, null, at))
                {
                    continue;
                }

                // The outward direction leans against the hull's slope at x, so it stays square to
                // the sheer where the hull narrows, and is then flattened to the horizontal.
                Vector3 outward = Level(
                    hull.Pose.Way(new Vector3(-hull.Slope(x), side, 0f))
                );
                // The hull's outside a little below the sheer, or just past the
                // sheer itself where the hull is too narrow there.
                float ground = hull.Outside(x, spot.y - Drop);
                Vector3 below = hull.Pose.Out(
                    new Vector3(
                        x,
                        side * (ground > Step ? ground : spot.x + 0.025f),
                        spot.y - Drop
                    )
                );
                // Where a rail runs over the spot, the rope stands off by the wider RailReach in
                // place of DeckReach.
                bool railed = ship.Hull.Rails.Exists(rail =>
                    rail.Covers(at, out float _, out float _)
                );
                edges.Add(
                    new KwRigEdge(at, outward, below, railed ? RailReach : DeckReach, railed, null, tier)
                );
            }
        }

        private static void Roof(KwRigShip ship, KwRigCabin cabin, float side, List<KwRigEdge> edges)
        {
            // Fewer than two roof corners give no eave to walk along.
            if (cabin.Roof.Count < 2)
            {
                return;
            }

            float top = cabin.Spec.Top;
            float end = cabin.Roof[cabin.Roof.Count - 1].Item1;
            for (float x = cabin.Roof[0].Item1 + Inset; x < end; x += Step)
            {
                float reach = Reach(cabin, x, side);
                Vector3 at = cabin.Pose.Out(new Vector3(x, side * reach, top));
                // Roofs less than 0.15 out from the centre give no room to stand.
                if (reach < 0.15f || Covered(ship, null, cabin, at))
                {
                    continue;
                }

                // The roof's slope at x, read as a central difference one Step wide; it tilts the
                // outward direction the way the sheer's slope does on a hull.
                float climb = (Reach(cabin, x + Step / 2f, side) - Reach(cabin, x - Step / 2f, side)) / Step;
                Vector3 outward = Level(
                    cabin.Pose.Way(new Vector3(-climb, side, 0f))
                );
                (float over, Vector3 below) = Face(cabin, x, side, reach);
                bool railed = ship.RoofRails.Exists(rail => rail.Covers(at));
                edges.Add(
                    new KwRigEdge(
                        at,
                        outward,
                        cabin.Pose.Out(below),
                        over,
                        railed,
                        cabin,
                        cabin.Tier
                    )
                );
            }
        }

        // How far out the roof runs on the given side at x.
        private static float Reach(KwRigCabin cabin, float x, float side)
        {
            (float left, float right)? reach = cabin.Reach(x);
            return reach == null ? 0f : side > 0f ? reach.Value.left : reach.Value.right;
        }

        // How far the wall stands out past the eaves, and the spot on the wall
        // a little below them.
        private static (float Over, Vector3 Below) Face(
            KwRigCabin cabin,
            float x,
            float side,
            float reach
        )
        {
            KwCabinSpec spec = cabin.Spec;
            // A positive side takes the left wall, matching Reach.
            KwCabinSide leg = side > 0f ? spec.Left : spec.Right;
            float depth = spec.Top - Drop;
            // A wall that does not come down from the hull is taken to stand straight under the
            // eaves, so nothing stands out past them.
            if (!leg.AtHull)
            {
                return (0f, new Vector3(x, side * reach, depth));
            }

            Vector2[] up = KwCabinOutline.Up(spec, Mathf.Clamp(x, spec.X0, spec.X1)).Half;
            float top = KwShapes.WidthAt(up, spec.Top) + 0.025f;
            float low = KwShapes.WidthAt(up, depth) + 0.025f;
            // Over is never negative: eaves that reach past the wall leave no overhang.
            return (Mathf.Max(0f, top - reach), new Vector3(x, side * low, depth));
        }

        // Whether another cabin stands just above the spot, or another hull's
        // sheer rises over it.
        private static bool Covered(KwRigShip ship, KwAnchorHull hull, KwRigCabin roof, Vector3 at)
        {
            // Narrowest above the spot, so a cabin that sits right on this one's roof counts,
            // while this roof itself is passed over.
            Vector3 over = at + new Vector3(0f, 0f, Narrowest);
            bool knuckle = ship.Cabins.Exists(c => c != roof && c.Blocks(over, 0f, false));
            if (knuckle)
            {
                return true;
            }

            foreach (KwAnchorHull other in ship.Hull.Hulls)
            {
                if (other == hull)
                {
                    continue;
                }

                Vector3 local = other.Pose.Local(at);
                if (
                    local.x > other.From &&
                    local.x < other.To &&
                    other.Sheer(local.x).y > local.z + 0.05f &&
                    other.Outside(local.x, local.z) > Mathf.Abs(local.y) - 0.15f
                )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Drops the vertical part; a straight up or down direction would leave a zero vector.
        /// </summary>
        private static Vector3 Level(Vector3 way)
        {
            return new Vector3(way.x, way.y, 0f).normalized;
        }

        // The spacing of the candidates along a sheer or an eave.
        public const float Step = 0.1f;

        /// <summary>
        /// The narrowest a sheer may be and still take a rope, and the height looked above a spot
        /// for a cabin covering it.
        /// </summary>
        public const float Narrowest = 0.3f;

        /// <summary>
        /// How far below a sheer or eave the spot where the rope bears on the outside is taken.
        /// </summary>
        public const float Drop = 0.45f;

        private const float RailReach = 0.06f;

        private const float DeckReach = 0.025f;

        // How far in from the start of a sheer or an eave the first candidate is.
        private const float Inset = 0.05f;

        /// <summary>
        /// The left side is walked first, then the right, so every edge for a given hull or cabin
        /// lists its left side first.
        /// </summary>
        private static readonly float[] Sides = { 1f, -1f };
    }
}
