using UnityEngine;

namespace Broadside;

/// <summary>The points a cabin adds to the hull map, spread at <see cref="KwHullPartMap.Spacing"/> over the same
/// surfaces the cabin is built from, so the skin the map reads is the skin the walls carry.</summary>
public static class KwHullPartCabins
{
    /// <summary>Every surface a built cabin part is made of: its raised openings, its walls and its roof at
    /// <see cref="KwCabinSpec.Top"/>.</summary>
    public static void Add(KwHullPartMap map, int index, KwBpPiece piece)
    {
        // Only built cabin parts with a readable spec add points; an unbuilt one adds none.
        if (!KwHouses.IsPart(piece.Prefab)
            || !KwCabinSpec.TryParse(KwShipParts.Saved(piece), out KwCabinSpec spec) || spec.Unbuilt != null)
            return;
        foreach (KwOpeningSurface opening in KwOpeningSurfaces.Raised(spec))
            Face(map, index, piece, opening);
        foreach (KwCabinWall wall in KwCabinWalls.Of(spec))
            Face(map, index, piece, new KwWallSurface(wall));
        // The roof's own chord samples, the same cuts and reach the roof is carved from.
        foreach ((float a, float c, Vector2 sideA, Vector2 sideC) in KwCabinRoof.Pieces(KwCabinOutline.Roof(spec)))
            Roof(map, index, piece, spec.Top, a, c, sideA, sideC);
    }

    /// <summary>A face swept across its own reach: stations, and across each station where its outline reaches.</summary>
    private static void Face(KwHullPartMap map, int index, KwBpPiece piece, KwOpeningSurface face)
    {
        (float fore, float aft) = face.Reach;
        // At least one span, so a face with no reach still gets its two end stations.
        int stations = Mathf.Max(1, Mathf.CeilToInt((aft - fore) / KwHullPartMap.Spacing));
        for (int i = 0; i <= stations; i++)
        {
            float x = Mathf.Lerp(fore, aft, (float)i / stations);
            // The band at the station, clamped just inside the reach's ends.
            (float bottom, float top) = face.Range(Mathf.Clamp(x, fore + 0.005f, aft - 0.005f));
            int rows = Mathf.Max(1, Mathf.CeilToInt((top - bottom) / KwHullPartMap.Spacing));
            // A band too thin to sample is skipped.
            if (top - bottom <= 0.01f)
                continue;
            for (int j = 0; j <= rows; j++)
            {
                float z = Mathf.Lerp(bottom, top, (float)j / rows);
                Vector3 normal = face.Out(x, z);
                // A point whose outward way is near zero has no side to face and is not sampled.
                if (normal.sqrMagnitude <= 0.5f)
                    continue;
                map.Put(index, piece, face.Point(x, z, 0f), normal, face);
            }
        }
    }

    /// <summary>A chord at its own height, up the two roof outlines between the stations it cuts.</summary>
    private static void Roof(KwHullPartMap map, int index, KwBpPiece piece, float top,
        float from, float to, Vector2 sideA, Vector2 sideC)
    {
        // A chord sampled at the spacing; from equal to to still gives both end points.
        int steps = Mathf.Max(1, Mathf.CeilToInt((to - from) / KwHullPartMap.Spacing));
        for (int i = 0; i <= steps; i++)
        {
            float pole = (float)i / steps;
            Vector2 across = Vector2.Lerp(sideA, sideC, pole);
            map.Across(index, piece, Mathf.Lerp(from, to, pole), across.x, across.y, top);
        }
    }
}
