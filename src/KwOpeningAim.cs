using System.Collections.Generic;
using UnityEngine;

namespace Broadside {

    /// Which opening a click points at, and where on its surface — pure, so the ray walked to an

    /// outline in KwOpeningAimed is the whole job and runnable headless.

    /// 30 cm is how far in front of a surface a kit point may lie and still be on it.

    public static class KwOpeningAim {
        public const float Near = 0.3f;

        /// The hull's two planks as walls — so a click picks where it lands like any opening's own
        /// surface, under-deck included, rather than their bare faces — then the vessel's cabins.
        public static KwOpeningSite Pick(string tool, string saved, KwBiomeTier tier,
                                         Vector3 kit, out string why, Piece piece = null)
            => Pick(Walls(tool, saved, tier, piece), tool, kit, out why);

        /// What a tool may be aimed at on the piece a click is on: the vessel's two planks as the
        /// hull's walls, or the cabins'. Empty where neither applies. The plank's span is seated by
        /// seat, or by the piece's own transform when none is given.

        public static List<KwOpeningSite> Walls(string tool, string saved, KwBiomeTier tier,
                                                Piece piece = null, KwSeatAt? seat = null) {
            List<KwOpeningSite> walls = [];
            // An explicit seat wins over the piece's own transform.
            KwSeatAt? at = seat;
            if (at == null && piece != null) {
                at = KwSeatAt.World(piece.transform);
            }
            List<Station> stations = tool == "planking" && KwSpan.TryParse(saved, out KwSpan span)
                ? (at?.Seated(span) ?? span).Stations()
                : null;
            // Fewer than two stations give no span, so planking then falls through and returns
            // empty, since KwHouses does not own "planking" as the code reads.
            if (stations != null && stations.Count >= 2) {
                walls.Add(new KwOpeningSite("planking", saved, tier,
                    new KwPlankSurface("p", stations, +1f), null, piece));
                walls.Add(new KwOpeningSite("planking", saved, tier,
                    new KwPlankSurface("s", stations, -1f), null, piece));
                return walls;
            }
            if (!KwHouses.Owns(tool) || !KwCabinSpec.TryParse(saved, out KwCabinSpec spec)) {
                return walls;
            }
            foreach (KwCabinWall wall in KwCabinWalls.Of(spec)) {
                walls.Add(new KwOpeningSite(tool, saved, tier,
                    new KwWallSurface(wall), wall, piece));
            }
            foreach (KwOpeningSurface surface in KwOpeningSurfaces.Raised(spec)) {
                walls.Add(new KwOpeningSite(tool, saved, tier, surface, null, piece));
            }
            return walls;
        }

        /// kit is the aimed point, relative to the hull's own origin (KwMesh.ToKit gives that).

        public static KwOpeningSite Pick(List<KwOpeningSite> walls, string tool, Vector3 kit,
                                         out string why) {
            if (tool == "planking") {
                return Plank(walls, kit, out why);
            }
            if (KwHouses.Owns(tool)) {
                return Cabin(walls, kit, out why);
            }
            why = "Click the hull's planking or a cabin's wall";
            return null;
        }

        static KwOpeningSite Plank(List<KwOpeningSite> walls, Vector3 kit, out string why) {
            why = "Click the side of the planking";
            // Positive y picks the "p" plank and negative the "s"; y of exactly 0 counts as "p".
            KwOpeningSite site = walls.Find(w => w.Wall == (kit.y >= 0f ? "p" : "s"));
            if (site == null) {
                return null;
            }
            KwOpeningSurface surface = site.Surface;
            (float first, float last) = surface.Reach;
            if (kit.x < first || kit.x > last) {
                return null; // off the plank's stations in x
            }
            // Off the plank's own height or too far from its faces is no wall.

            (float under, float above) = surface.Range(kit.x);
            // 5 cm of slack above and below the plank's height range, and the point must lie
            // within Near of the outer or inner face.
            if (kit.z < under - 0.05f || kit.z > above + 0.05f || Off(surface, kit.x, kit.z, kit) > Near) {
                return null;
            }
            return site.At(kit.x, kit.z);
        }

        static KwOpeningSite Cabin(List<KwOpeningSite> walls, Vector3 kit, out string why) {
            why = "This cabin cannot be read";
            if (walls.Count == 0) {
                return null;
            }
            why = "Click a wall of the cabin, not its roof";

            // walls[0].Head is taken as the height of every wall; a point within 5 mm of it
            // already counts as the roof.
            if (kit.z > walls[0].Head - 0.005f) {
                return null; // above every wall, so the lid
            }
            why = "Click a wall of the cabin or its raised side";
            KwOpeningSite best = null;
            float bestAlong = 0f;
            // Starting at Near means a site farther than 30 cm is never picked, and best stays
            // null.
            float bestOff = Near;
            foreach (KwOpeningSite site in walls) {
                (float along, float off) = site.Own != null ? OnPath(site.Own, kit)
                    : (kit.x, Within(site.Surface, kit.x, kit.z) ? Off(site.Surface, kit.x, kit.z, kit) : float.MaxValue);
                if (off < bestOff && Within(site.Surface, along, kit.z)) {
                    (bestOff, bestAlong, best) = (off, along, site);
                }
            }
            return best?.At(bestAlong, kit.z);
        }

        static bool Within(KwOpeningSurface surface, float u, float z) {
            (float first, float last) = surface.Reach;
            (float under, float above) = surface.Range(u);
            // 1 cm of slack along the surface and 5 cm in height.
            return u >= first - 0.01f && u <= last + 0.01f
                && z >= under - 0.05f && z <= above + 0.05f;
        }

        /// How far the point is from the surface, on either the outer face or the inner.

        static float Off(KwOpeningSurface surface, float u, float z, Vector3 kit)
            => Mathf.Min(Vector3.Distance(surface.Point(u, z, 0f), kit),
                         Vector3.Distance(surface.Point(u, z, -surface.Thick), kit));

        /// The nearest point on the cabin's wall path, as the wall's own distance and how far off it

        /// sits — kit distance would measure across a corner's gap.

        public static (float along, float off) OnPath(KwCabinWall wall, Vector3 kit) {
            Vector2 point = new(kit.x, kit.y);
            float along = 0f;
            float off = float.MaxValue;
            // A path of fewer than two points leaves along at 0 and off at MaxValue, so it can
            // never be chosen.
            for (int i = 0; i + 1 < wall.Path.Count; i++) {
                Vector2 a = wall.Path[i];
                Vector2 b = wall.Path[i + 1];
                float segment = Vector2.Distance(a, b);
                // A zero-length segment projects to its start instead of dividing by zero.
                float t = segment <= 1e-5f ? 0f : Mathf.Clamp01(Vector2.Dot(point - a, b - a) / (segment * segment));
                float dist = Vector2.Distance(point, Vector2.Lerp(a, b, t));
                if (dist < off) {
                    (off, along) = (dist, wall.Marks[i] + t * segment);
                }
            }
            return (along, off);
        }

        /// The opening a wall point lies inside, or null.

        public static KwOpening At(IEnumerable<KwOpening> openings, string wall, float u, float z) {
            foreach (KwOpening opening in openings) {
                if (opening.Wall == wall && Inside(opening.Outline(KwOpeningFrames.Width(opening.Frame).Width), new Vector2(u, z))) {
                    return opening;
                }
            }
            return null;
        }

        /// The nearest opening of any wall a straight run from from, travelling way, meets within

        /// most — where the wall's plane cuts the opening's way out and its outer outline lies, in

        /// front of the start.

        public static (KwOpeningWall wall, KwOpening opening, float travel)? Through(
            List<KwOpeningWall> walls, Vector3 from, Vector3 way, float most) {
            (KwOpeningWall wall, KwOpening opening, float travel)? near = null;
            foreach (KwOpeningWall wall in walls) {
                foreach (KwOpening opening in wall.Openings) {
                    float under = Crossing(wall.Surface, opening, from, way);
                    // A negative travel means a miss or a crossing behind the start; a tie keeps
                    // the first one found.
                    if (under >= 0f && under <= most && (near == null || under < near.Value.travel)) {
                        near = (wall, opening, under);
                    }
                }
            }
            return near;
        }

        static float Crossing(KwOpeningSurface s, KwOpening o, Vector3 from, Vector3 way) {
            float z = o.Sill + o.Height / 2f;
            Vector3 center = s.Point(o.U, z, 0f);
            Vector3 outward = s.Out(o.U, z);
            float facing = Vector3.Dot(way, outward);
            // A ray almost parallel to the wall never crosses its plane and counts as a miss.
            if (Mathf.Abs(facing) < 1e-4f) {
                return -1f;
            }
            // This is the ray-plane distance measured in units of way, so it matches most only
            // when way is unit length.
            float travel = Vector3.Dot(center - from, outward) / facing;
            Vector3 hit = from + way * travel - center;
            Vector2 outline = new(o.U + Vector3.Dot(hit, s.Along(o.U, z)),
                                  z + Vector3.Dot(hit, s.Up(o.U, z)));
            return travel >= 0f && Inside(o.Outline(KwOpeningFrames.Width(o.Frame).Width), outline) ? travel : -1f;
        }

        /// Every edge's own left test, so a convex ring comes out as one and anything else as neither.

        public static bool Inside(List<Vector2> ring, Vector2 p) {
            for (int i = 0; i < ring.Count; i++) {
                Vector2 a = ring[i];
                Vector2 edge = ring[(i + 1) % ring.Count] - a;
                Vector2 to = p - a;
                // A point left of or on every edge is inside, so the ring has to be convex and
                // wound counter-clockwise; a clockwise ring rejects every point.
                if (edge.x * to.y - edge.y * to.x < -1e-6f) {
                    return false;
                }
            }
            return true;
        }
    }
}
