using System.Collections.Generic;
using UnityEngine;

namespace Broadside {

    /// The player's click, as far as where the opening belongs — the aimed site, the opening under

    /// the point, and whether that is a vessel site that can be cut. Later features that work on an

    /// aimed opening read it here rather than repeating the camera ray and the part lookup.

    public sealed class KwOpeningSight {
        public KwOpeningSight(KwOpeningSite site, KwOpening opening, List<Piece> ship, string why, KwSeaOpeningShip sea = null) {
            Site = site;
            Opening = opening;
            Ship = ship;
            Why = why;
            Sea = sea;
        }

        public KwOpeningSite Site { get; }

        /// Null where the point is on the surface but not in any opening's own outline.

        public KwOpening Opening { get; }

        public List<Piece> Ship { get; }

        /// Why there is no site, when there is none.

        public string Why { get; }

        public KwSeaOpeningShip Sea { get; }

        /// Only a vessel's openings, or a sea one's, can be cut.
        public bool Cuttable => Ship != null || Sea != null;
    }

    public static class KwOpeningAimed {
        /// How far the ray may travel before it misses the boat.
        const float Reach = 50f;

        /// How far past the ray's own hit an opening's outline may still be met.
        const float Slack = 0.15f;

        const string Off = "Click the hull's planking or a cabin's wall";

        /// A placed opening the eye looks through first. Otherwise the site the point is on, if any,
        /// and the opening it falls in.

        public static KwOpeningSight Of(Player player) {
            // Requires a live GameCamera; this throws where there is none.
            Transform eye = GameCamera.instance.transform;
            bool ray = Physics.Raycast(eye.position, eye.forward, out RaycastHit hit,
                                       Reach, player.m_placeRayMask);
            Piece piece = ray ? hit.collider.GetComponentInParent<Piece>() : null;
            List<Piece> ship = piece != null ? KwOpeningReads.Ship(piece, hit.point) : null;
            (KwOpeningSite site, KwOpening opening)? through = Through(eye, ray ? hit.distance + Slack : Reach);
            if (through != null) {
                return new KwOpeningSight(through.Value.site, through.Value.opening,
                    ship ?? Ship(through.Value.site), "");
            }
            string tool = KwOpeningHull.ToolOf(piece);
            if (piece == null || tool == null) {
                return new KwOpeningSight(null, null, ship, Off);
            }
            KwOpeningSite site = KwOpeningAim.Pick(KwOpeningReads.Walls(piece), tool,
                KwOpeningHull.Kit(piece, hit.point), out string why);
            // Null here means the point lies on the surface but outside every opening.
            KwOpening opening = site != null ? KwOpeningAim.At(site.Openings, site.Wall, site.U, site.Z) : null;
            return new KwOpeningSight(site, opening, ship, site != null ? "" : why);
        }

        /// The ship a site's piece belongs to, read at the piece's own position.

        static List<Piece> Ship(KwOpeningSite site) => site.Piece != null
            ? KwOpeningReads.Ship(site.Piece, site.Piece.transform.position)
            : null;

        /// The nearest placed opening the eye's ray meets within most, on any piece that has them,

        /// read back as its site and that site's own opening of the same id.

        static (KwOpeningSite site, KwOpening opening)? Through(Transform eye, float most) {
            Piece piece = null;
            float travel = most;
            string wall = "";
            KwOpening opening = null;
            // Each piece is tested in its own kit space, and travel shrinks to the nearest so far,
            // so later pieces must be closer to win.
            foreach (Piece candidate in KwOpeningReads.Opened) {
                if (candidate == null) {
                    continue;
                }
                Vector3 start = KwOpeningHull.Kit(candidate, eye.position);
                Vector3 way = KwMesh.ToKit(candidate.transform.InverseTransformDirection(eye.forward));
                (KwOpeningWall wall, KwOpening opening, float travel)? meets
                    = KwOpeningAim.Through(KwOpeningReads.Cut(candidate), start, way, travel);
                if (meets != null) {
                    (piece, opening, wall, travel) = (candidate, meets.Value.opening,
                        meets.Value.wall.Surface.Wall, meets.Value.travel);
                }
            }
            if (piece == null || opening == null) {
                return null;
            }
            // The hit is re-read as a fresh site at the opening's centre, and the opening is
            // matched by id so the one returned is the site's own instance.
            KwOpeningSite site = KwOpeningReads.Walls(piece).Find(w => w.Wall == wall)
                ?.At(opening.U, opening.Sill + opening.Height / 2f);
            KwOpening own = site?.Openings.Find(o => o.Id == opening.Id);
            if (site == null || own == null) {
                return null;
            }
            return (site, own);
        }
    }
}
