using System.Collections.Generic;

namespace Broadside;

/// <summary>
///     Saying where a point on one opening piece is, from another, so that the pieces meet under
///     the hull.
/// </summary>
public static class KwSeaOpeningMaps
{
    /// <summary>
    ///     This site first, then the same point on every other planked piece of this hull when the
    ///     site itself is planking.
    /// </summary>
    public static List<KwPartMap> Line(KwSeaOpeningShip ship, KwOpeningSite site)
    {
        // The site's own map comes first even when nothing else matches, so a caller always gets
        // at least one entry.
        List<KwPartMap> maps = [KwPartMap.Same(site)];
        KwSeaOpeningPart part = KwSeaOpeningPart.Of(site);
        if (part == null || !site.Planking)
            return maps;
        foreach (KwSeaOpeningPart other in ship.Parts)
        {
            // Other planked pieces only; a cabin piece is never lined up with planking here, and a
            // null map means the point does not land on that piece.
            KwPartMap map = ReferenceEquals(other, part) || !other.Planking ? null : Map(site, part, other);
            if (map != null)
                maps.Add(map);
        }

        return maps;
    }

    /// <summary>
    ///     The same door or window on every piece of the other kind, where the point there is
    ///     planking or raised.
    /// </summary>
    public static List<KwPartMap> Partners(KwSeaOpeningShip ship, KwOpeningSite site)
    {
        List<KwPartMap> maps = [];
        KwSeaOpeningPart part = KwSeaOpeningPart.Of(site);
        // A cabin site that is not raised has no partners, so the list comes back empty.
        if (part == null || !site.Planking && !site.Raised)
            return maps;
        foreach (KwSeaOpeningPart other in ship.Parts)
        {
            // Only pieces of the other kind are partners: planking looks at cabins, cabins at
            // planking.
            if (ReferenceEquals(other, part) || other.Planking == site.Planking) continue;
            KwPartMap map = Map(site, part, other);
            if (map != null && (map.Site.Planking || map.Site.Raised))
                maps.Add(map);
        }

        return maps;
    }

    /// <summary>
    ///     Where this point, on this piece, is on that one: out of this piece's kit into the ship,
    ///     and into the other piece's kit there.
    /// </summary>
    public static KwPartMap Map(KwOpeningSite from, KwSeaOpeningPart part, KwSeaOpeningPart to)
    {
        // Two steps: out of this piece's kit into ship space, then into the other piece's kit; a
        // wall the other piece lacks gives null.
        return KwOpeningHull.Mapped(from,
            point => to.Kit(part.Ship(point)), to.Planking,
            (wall, u, z) => to.Wall(wall)?.At(u, z));
    }
}
