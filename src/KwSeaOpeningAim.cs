using UnityEngine;

namespace Broadside
{
    public static class KwSeaOpeningAim
    {
        // Reach a ray has to cover, once nothing is hit. Far enough to click
        // across a deck and set a wall, near enough a look that strays reads
        // as just off.
        private const float Reach = 50f;

        // A hit is as near the surface as the ray came, so only a step of
        // floating slop is owed.
        private const float Slack = 0.15f;
        private const string Off = "Click the hull's planking or a cabin's wall";

        /// <summary>
        /// Resolves what a click or a look is aimed at: a standing doorway first, else the nearest
        /// wall at the hit.
        /// </summary>
        public static KwOpeningSight Of(KwSeaOpeningShip ship, KwSeaAim aim)
        {
            return Of(ship, aim.From, aim.Way, aim.Hit, aim.Point, aim.Distance);
        }

        public static KwOpeningSight Of(KwSeaOpeningShip ship, Vector3 from, Vector3 way, bool hit, Vector3 point, float distance)
        {
            // A door already standing inside the ray's reach is entered, stray
            // looks included: it owns the click the way a standing leaf does,
            // and nothing deeper stays clickable behind it.
            var inside = Through(ship, from, way, hit ? distance + Slack : Reach);
            if (inside != null) return new KwOpeningSight(inside.Value.Item1, inside.Value.Item2, null, "", ship);
            // Nothing standing in reach: the hit wall.
            if (!hit) return new KwOpeningSight(null, null, null, Off, ship);
            string why;
            KwOpeningSite site = Nearest(ship, point, out why);
            KwOpening hover = site == null ? null
                : KwOpeningAim.At(site.Openings, site.Wall, site.U, site.Z);
            // With no site found, the reason from Nearest is shown; with a site, no reason is
            // shown.
            return new KwOpeningSight(site, hover, null, site == null ? why : "", ship);
        }

        // The doorway the ray comes through, in whichever hull part stands in
        // its way. The site found here is this build's own, so what comes
        // back reads and writes the same place.
        public static (KwOpeningSite, KwOpening, float)? Through(
            KwSeaOpeningShip ship, Vector3 from, Vector3 way, float most)
        {
            // Each match shrinks the limit to its distance, so a later part can only win by lying
            // nearer; the nearest doorway across all parts is kept.
            float limit = most;
            string wall = "";
            KwOpening hit = null;
            KwSeaOpeningPart part = null;
            foreach (KwSeaOpeningPart p in ship.Parts)
            {
                // A part with no cuts has no doorway to enter.
                if (p.Cut.Count == 0) continue;
                var cut = KwOpeningAim.Through(p.Cut, p.Kit(from), p.KitWay(way), limit);
                if (cut == null) continue;
                part = p; hit = cut.Value.Item2; wall = cut.Value.Item1.Surface.Wall; limit = cut.Value.Item3;
            }
            if (part == null || hit == null) return null;
            // The site is looked up again at the doorway's middle height, so it comes from this
            // part's own walls rather than from the cut record.
            KwOpeningSite site = part.Wall(wall)?.At(hit.U, hit.Sill + hit.Height / 2f);
            KwOpening opening = site?.Openings.Find(o => o.Id == hit.Id);
            // A doorway whose id is no longer on the rebuilt site is not entered.
            if (site == null || opening == null) return null;
            return (site, opening, limit);
        }

        // The wall of the part whose surface is nearest the point. Where no
        // wall is picked, the reason a part near the point gives is reported
        // instead of the plain one.
        public static KwOpeningSite Nearest(KwSeaOpeningShip ship, Vector3 point, out string why)
        {
            KwOpeningSite site = null;
            float best = float.MaxValue;
            // The plain reason stands unless a part within a metre of the point gives its own.
            why = Off;
            foreach (KwSeaOpeningPart p in ship.Parts)
            {
                Vector3 kit = p.Kit(point);
                string got;
                KwOpeningSite walled = KwOpeningAim.Pick(p.Walls, p.Tool, kit, out got);
                float apart = walled == null ? float.MaxValue : Distance(walled, kit);
                // A part's reason is taken only while no wall has been found yet, and only from a
                // part the point is actually near.
                if (walled == null && site == null && got.Length > 0 && Near(p, kit)) why = got;
                if (walled != null && apart < best) { site = walled; best = apart; }
            }
            return site;
        }

        // The nearer face of the wall where it is at all thick.
        private static float Distance(KwOpeningSite site, Vector3 kit)
        {
            // Measured to both the outer face and the inner face at the wall's thickness, so a
            // point on either side counts as close.
            return Mathf.Min(
                Vector3.Distance(site.Surface.Point(site.U, site.Z, 0f), kit),
                Vector3.Distance(site.Surface.Point(site.U, site.Z, -site.Surface.Thick), kit));
        }

        // Within a metre of one of the part's walls along its span.
        private static bool Near(KwSeaOpeningPart part, Vector3 kit)
        {
            foreach (KwOpeningSite wall in part.Walls)
            {
                var span = wall.Surface.Reach;
                float half = span.Item1, end = span.Item2, along = wall.AlongOf(kit);
                // The span is widened by a metre at each end, and the point must lie within a
                // metre of the clamped spot on the face.
                if (along >= half - 1f && along <= end + 1f
                    && Vector3.Distance(wall.Surface.Point(Mathf.Clamp(along, half, end), kit.z, 0f), kit) < 1f)
                    return true;
            }
            return false;
        }
    }
}
