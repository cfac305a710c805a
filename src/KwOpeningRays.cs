/*
 * Answers deck questions by raycasting. Floor drops a ray from just inside a part and returns the
 * height of the first level deck it meets, in the part's own coordinates. Crosses casts between
 * points high and low on an opening's inner side to see whether any deck passes through its frame.
 * A deck is the deck prefab, or a house part with a near-level face; for Floor, the house part
 * must also lie on a cabin roof. Both casts use the local player's placement mask, or -5 with no
 * player.
 */
using System;
using UnityEngine;

namespace Broadside
{
    // What reaches out of a part: the deck under a spot, and whether an opening would cut the deck out.
    public static class KwOpeningRays
    {
        /// <summary>
        /// How far past the inner face of the part the probes start: 0.25 m for floors, 0.12 m for
        /// deck crossings.
        /// </summary>
        const float Inboard = 0.25f, Beside = 0.12f;
        static readonly string DeckPrefab = "KW_gen_deck";

        static int Mask
        {
            get { return Player.m_localPlayer != null ? Player.m_localPlayer.m_placeRayMask : -5; }
        }

        // Down from just inside the part, to the topmost deck in the way.
        public static float? Floor(KwOpeningSite site, float u, float z)
        {
            // A spec's stored floor wins. Sea parts use the sea floor reader when a sea ship is
            // set.
            if (site.Spec != null) return site.Spec.Floor;
            KwSeaOpeningPart sea = KwSeaOpeningPart.Of(site);
            if (sea != null && KwOpeningReads.Sea != null) return KwSeaOpeningFloor.Floor(KwOpeningReads.Sea, sea, site, u, z);
            if (site.Piece == null) return null;
            // The probe starts 5 cm above z, inside the part behind its inner face.
            Vector3 from = KwOpeningHull.World(site.Piece, site.Surface.Point(u, z + 0.05f, -site.Surface.Thick - Inboard));
            RaycastHit[] hits = Physics.RaycastAll(from, Vector3.down, 8f, Mask);
            // RaycastAll returns hits unordered, so they are sorted to take the nearest deck below
            // first.
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            foreach (RaycastHit hit in hits)
            {
                Piece piece = hit.collider.GetComponentInParent<Piece>();
                // Skips hits without a piece and faces tilted more than about 45 degrees.
                if (piece == null || hit.normal.y <= 0.7f) continue;
                if (!Floors(piece, hit.point)) continue;
                return KwOpeningHull.Kit(site.Piece, hit.point).z;
            }
            return null;
        }

        static bool Floors(Piece piece, Vector3 point)
        {
            string prefab = Utils.GetPrefabName(piece.gameObject);
            return prefab == DeckPrefab || (KwHouses.IsPart(prefab) && KwCabinRoofs.OnRoof(piece, point));
        }

        // An opening cuts the deck where its frame crosses it.
        public static bool Crosses(KwOpeningSite site, KwOpening o)
        {
            if (site.Piece == null || !site.Planking) return false;
            float frame = KwOpeningFrames.Width(o.Frame).Width;
            // A doorway's band starts 6 cm above its sill, so the deck it stands on does not
            // count. A window's band reaches down past the frame.
            float lo = o.IsDoorway ? o.Sill + 0.06f : o.Sill - frame;
            float hi = o.Top + frame;
            // Probes three columns: 2 cm inside each edge and the centre.
            float[] us = { o.U0 + 0.02f, o.U, o.U1 - 0.02f };
            foreach (float u in us)
            {
                Vector3 wall = KwOpeningHull.World(site.Piece, site.Surface.Point(u, hi, -site.Surface.Thick - Beside));
                Vector3 low = KwOpeningHull.World(site.Piece, site.Surface.Point(u, lo, -site.Surface.Thick - Beside));
                // Casting both ways catches a deck whose collider holds one end, since a ray
                // starting inside a collider does not hit it.
                if (Deck(wall, low) || Deck(low, wall)) return true;
            }
            return false;
        }

        // Whether a straight run between these two points meets the deck along it.
        static bool Deck(Vector3 a, Vector3 c)
        {
            Vector3 dir = c - a;
            float far = dir.magnitude;
            if (far < 0.001f) return false;
            RaycastHit[] hits = Physics.RaycastAll(a, dir / far, far, Mask);
            foreach (RaycastHit hit in hits)
            {
                Piece piece = hit.collider.GetComponentInParent<Piece>();
                string prefab = piece != null ? Utils.GetPrefabName(piece.gameObject) : "";
                // Unlike Floor, a house part counts with any near-horizontal face, facing up or
                // down.
                if (prefab == DeckPrefab || (KwHouses.IsPart(prefab) && Mathf.Abs(hit.normal.y) > 0.7f)) return true;
            }
            return false;
        }
    }
}
