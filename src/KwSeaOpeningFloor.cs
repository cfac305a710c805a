using UnityEngine;

namespace Broadside
{
    public static class KwSeaOpeningFloor
    {
        // How far the point under a site sits inside the hull's own face, past
        // the wall's thickness, and how far the points tested beside a door
        // sit inside the wall.
        private const float Inboard = 0.25f;
        private const float Beside = 0.12f;

        // How far below a site the solid under it may be.
        private const float Down = 8f;

        // The thickness given a running deck's mesh; its underside counts as
        // solid too.
        private const float Thick = 0.1f;

        // The floor under a site: the cabin's own where it has one, else the
        // top of the hull just inside the wall, as a height in the part's kit.
        public static float? Floor(KwSeaOpeningShip ship, KwSeaOpeningPart part, KwOpeningSite site, float u, float z)
        {
            // A cabin site carries its floor in its spec; only hull walls search for solid below.
            if (site.Spec != null) return site.Spec.Floor;
            // Sampled 0.05 above the given height and Inboard past the wall's inner face, so the
            // wall itself is not taken as the floor.
            Vector3 inside = part.Ship(site.Surface.Point(u, z + 0.05f, -site.Surface.Thick - Inboard));
            float? top = Under(ship, inside);
            // The ship height found is turned back into the part's kit, so the floor is returned
            // in the same space as the site.
            if (top != null) return part.Kit(new Vector3(inside.x, top.Value, inside.z)).z;
            return null;
        }

        // The top of the hull under a ship point, where there is any: the
        // highest of the running decks and the cabin roofs within the eight
        // metres below it.
        public static float? Under(KwSeaOpeningShip ship, Vector3 at)
        {
            float? best = null;
            foreach (KwSeaOpeningDeck deck in ship.Decks)
                best = Higher(best, deck.Top(at), at.y);
            foreach (KwSeaOpeningPart part in ship.Parts)
                best = Higher(best, Roof(part, at), at.y);
            return best;
        }

        // The higher of two tops, where only one within the eight metres
        // below the point counts at all.
        private static float? Higher(float? best, float? top, float y)
        {
            // A top more than 0.001 above the point, or more than Down (8 m) below it, is ignored;
            // e.g. at y 5 a top at 4 counts and one at -4 does not.
            if (top == null || top.Value > y + 0.001f || y - top.Value > Down) return best;
            return best == null || top.Value > best.Value ? top : best;
        }

        // The inner surface of a cabin cut, at the ship point a vertical
        // line through it crosses, when the point is over the cabin at all.
        // A planking part stands on the class hull and has no record of its own.
        private static float? Roof(KwSeaOpeningPart part, Vector3 at)
        {
            KwCabinSpec cabin;
            if (part.Planking || !KwCabinSpec.TryParse(part.Saved, out cabin)) return null;
            Vector3 kit = part.Kit(at);
            // A 0.05 margin on every side lets a point on the cabin's outline still count as over
            // it.
            if (kit.x < cabin.X0 - 0.05f || kit.x > cabin.X1 + 0.05f) return null;
            float left = KwCabinOutline.Reach(cabin, cabin.Left, kit.x, cabin.Top);
            float right = KwCabinOutline.Reach(cabin, cabin.Right, kit.x, cabin.Top);
            if (kit.y > left + 0.05f || kit.y < -right - 0.05f) return null;
            return part.Ship(new Vector3(kit.x, kit.y, cabin.Top)).y;
        }

        // Whether a solid stands between a door's sill and its head, tested
        // just inside the wall at both ends and the middle of the door.
        public static bool Crosses(KwSeaOpeningShip ship, KwOpeningSite site, KwOpening o)
        {
            KwSeaOpeningPart part = KwSeaOpeningPart.Of(site);
            // Only planking walls are tested; a cabin wall never reports a solid crossing it.
            if (part == null || !site.Planking) return false;
            float frame = KwOpeningFrames.Width(o.Frame).Item1;
            // A doorway's window starts 0.06 over its sill, so the floor it stands on is not a
            // crossing; other openings reach down past the sill by the frame width. The window
            // always reaches up past the top by the frame width.
            float lo = o.IsDoorway ? o.Sill + 0.06f : o.Sill - frame, hi = o.Top + frame;
            // Tested 0.02 inside each side edge and at the middle, so a deck reaching only part of
            // the width is still caught.
            foreach (float u in new[] { o.U0 + 0.02f, o.U, o.U1 - 0.02f })
            {
                Vector3 a = part.Ship(site.Surface.Point(u, hi, -site.Surface.Thick - Beside));
                Vector3 b = part.Ship(site.Surface.Point(u, lo, -site.Surface.Thick - Beside));
                // The solid is tested at the midpoint, between the lower and upper of the two ends
                // in ship height.
                if (Meets(ship, (a + b) / 2f, Mathf.Min(a.y, b.y), Mathf.Max(a.y, b.y))) return true;
            }
            return false;
        }

        // Whether a deck or a cabin roof, or its underside, lies between two
        // heights over a point.
        private static bool Meets(KwSeaOpeningShip ship, Vector3 at, float lo, float hi)
        {
            foreach (KwSeaOpeningDeck deck in ship.Decks)
            {
                float? top = deck.Top(at);
                // A deck's underside lies Thick (0.1) under its top; a cabin roof below uses 0.08.
                if (top != null && Within(top.Value, lo, hi, Thick)) return true;
            }
            foreach (KwSeaOpeningPart part in ship.Parts)
            {
                float? top = Roof(part, at);
                if (top != null && Within(top.Value, lo, hi, 0.08f)) return true;
            }
            return false;
        }

        // Whether a top, or the face under the material's own thickness, lies
        // within a window.
        private static bool Within(float top, float lo, float hi, float thick)
        {
            // The window counts the top and the face one thickness under it, so a slab whose top
            // is just above the window but whose underside falls in it still crosses.
            return (top >= lo && top <= hi) || (top - thick >= lo && top - thick <= hi);
        }

        // Whether a door's own sill stands under the waterline.
        public static bool Below(KwSeaOpeningShip ship, KwOpeningSite site, KwOpening o)
        {
            KwSeaOpeningPart part = KwSeaOpeningPart.Of(site);
            // Tested at the sill on the wall's outer face, in the middle of the door.
            return part != null && part.Ship(site.Surface.Point(o.U, o.Sill, 0f)).y < ship.Waterline;
        }
    }
}
