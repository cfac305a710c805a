using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>Places along a house roof's edge where a chock can stand.</summary>
    public static class KwAnchorRoofSpots
    {
        /// <summary>
        /// Roof positions are tried this far apart, starting one step in from each end.
        /// </summary>
        private const float Step = 0.1f;
        /// <summary>
        /// Least roof reach to either side, from the centreline, at which a chock is placed.
        /// </summary>
        private const float Narrowest = 0.4f;
        /// <summary>
        /// The hull's last outline point must stay at least this far below the roof top.
        /// </summary>
        private const float Raised = 0.1f;

        public static void Add(KwAnchorShip ship, List<KwAnchorSpot> spots)
        {
            var roof = ship.Roof;

            if (roof == null) return;

            // Side 1 is the cabin's left wall and the first item of RoofReach; -1 is the right
            // wall and the second.
            foreach (float side in new[] { 1f, -1f })
            {
                if (!Side(roof, side).AtHull) continue;

                foreach (float x in Places(ship, roof, side))
                {
                    var spot = Chock(ship, roof, side, x);

                    if (spot != null && Free(ship, roof, side, x, spot))
                        spots.Add(spot);
                }
            }
        }

        /// <summary>A chock at <paramref name="x"/> on one side of the roof, between
        /// the roof's edge and the hull. Null where the roof is too narrow, the hull
        /// stands too high or no hull is under the edge.</summary>
        public static KwAnchorSpot Chock(KwAnchorShip ship, KwAnchorCabin cabin, float side, float x)
        {
            var spec = cabin.Spec;
            float? edge = Edge(cabin, side, x);
            Vector2[] outline = KwCabinOutline.HullAt(spec, x);
            var wall = Side(cabin, side);

            // All three rejections return null, so no spot is offered there.
            if (!wall.AtHull || edge == null || edge.Value < Narrowest
                || outline[outline.Length - 1].y > spec.Top - Raised)
            {
                return null;
            }

            // The roof's edge at x, in the windlass's axes.
            var rim = cabin.Pose.Out(new Vector3(x, side * edge.Value, spec.Top));
            // The first hull whose From..To span, along its own x, covers the rim.
            var hull = ship.Hulls.Find(
                h => h.Pose.Local(rim).x >= h.From && h.Pose.Local(rim).x <= h.To);

            if (hull == null) return null;

            bool railed = ship.RoofRails.Exists(r => r.Covers(rim));
            // The 0.025 added to the hull's width is a margin that keeps the chock off the
            // planking.
            float hullWidth = KwShapes.WidthAt(KwCabinOutline.Up(spec, x).Half, spec.Top) + 0.025f;
            // A rail pulls the usable edge in by 0.12 and lifts the chock by the same amount.
            float roofEdge = edge.Value - (railed ? 0.12f : 0f);
            // The chock sits midway between the roof edge and the hull. For example, an edge of
            // 0.6 and a hull width of 1.0 put it 0.8 out, with a half-gap of 0.2.
            var at = cabin.Pose.Out(new Vector3(x, side * (roofEdge + hullWidth) / 2f,
                spec.Top + (railed ? 0.12f : 0f)));

            return new KwAnchorSpot(hull, false, railed, at, Outward(cabin, side, x),
                (hullWidth - roofEdge) / 2f, (hullWidth - roofEdge) / 2f);
        }

        /// <summary>Every step along the roof, and either side of each rail post
        /// on this side at roof height.</summary>
        static List<float> Places(KwAnchorShip ship, KwAnchorCabin cabin, float side)
        {
            var places = new List<float>();
            float from = cabin.Spec.X0;
            float to = cabin.Spec.X1;

            // The ends themselves are skipped. For example, X0 0 and X1 1 give about 0.1 through
            // 0.9.
            for (float at = from + Step; at <= to - Step; at += Step)
                places.Add(at);

            foreach (var rail in ship.RoofRails)
            {
                foreach (var post in rail.Posts())
                {
                    var local = cabin.Pose.Local(post);

                    // Mathf.Sign gives 1 for 0, so a post on the centreline counts as being on
                    // side 1.
                    if (Mathf.Sign(local.y) != side || Mathf.Abs(local.z - cabin.Spec.Top) > 0.15f)
                        continue;

                    // Free rejects anything within 0.18 of a post, so these places sit 0.002
                    // beyond that.
                    foreach (float beside in new[] { local.x - 0.18f - 0.002f, local.x + 0.18f + 0.002f })
                    {
                        // Extra places keep 0.05 clear of the roof's ends.
                        if (beside > from + 0.05f && beside < to - 0.05f)
                            places.Add(beside);
                    }
                }
            }

            return KwAnchorSpots.Apart(places);
        }

        /// <summary>Whether the spot is clear of rail posts and of openings in the
        /// cabin wall and the hull.</summary>
        static bool Free(KwAnchorShip ship, KwAnchorCabin cabin, float side, float x, KwAnchorSpot spot)
        {
            // Chock returned a spot only where Edge was not null, so Value is safe to read here.
            var rim = cabin.Pose.Out(new Vector3(x, side * Edge(cabin, side, x).Value, cabin.Spec.Top));

            if (ship.RoofRails.Exists(r => r.NearPost(rim, 0.18f))) return false;

            // The left side checks the "hl" wall and the right side checks "hr".
            string wall = side > 0f ? "hl" : "hr";

            if (KwAnchorSpots.Opened(cabin.Spec.Openings, wall, x, cabin.Height(spot.At)))
                return false;

            var local = spot.Hull.Pose.Local(spot.At);

            // Hull openings are checked in the hull's own axes: "p" for y ≥ 0 and "s" below.
            return !KwAnchorSpots.Opened(spot.Hull.Openings, local.y >= 0f ? "p" : "s", local.x, local.z);
        }

        /// <summary>Outward from the roof's edge, level, from its slope either side of
        /// <paramref name="x"/>.</summary>
        static Vector3 Outward(KwAnchorCabin cabin, float side, float x)
        {
            float back = x - 0.05f;
            float ahead = x + 0.05f;
            // A missing neighbour borrows this reach, and its offset falls back to x below. That
            // gives a one-sided slope, or zero when both neighbours are missing.
            float here = Edge(cabin, side, x).GetValueOrDefault();
            float behind = Edge(cabin, side, back).GetValueOrDefault(here);
            float before = Edge(cabin, side, ahead).GetValueOrDefault(here);

            if (Edge(cabin, side, back) == null) back = x;
            if (Edge(cabin, side, ahead) == null) ahead = x;

            // The run below 0.0001 guards the division. With no run, the direction is straight out
            // to the side.
            var flat = new Vector2(
                ahead - back < 0.0001f ? 0f : -(before - behind) / (ahead - back), side).normalized;
            var way = cabin.Pose.Way(new Vector3(flat.x, flat.y, 0f));

            // Only x and y are kept, so the direction stays level.
            return new Vector3(way.x, way.y, 0f).normalized;
        }

        /// <summary>How far the roof reaches to this side at <paramref name="x"/>.</summary>
        static float? Edge(KwAnchorCabin cabin, float side, float x)
        {
            var reach = cabin.RoofReach(x);

            if (reach == null) return null;

            return side > 0f ? reach.Value.Item1 : reach.Value.Item2;
        }

        static KwCabinSide Side(KwAnchorCabin cabin, float side)
        {
            return side > 0f ? cabin.Spec.Left : cabin.Spec.Right;
        }
    }
}
