using UnityEngine;

namespace Broadside;

/// The waterline drawn round the hull: a band on each side where the hull's rings cross the
/// water, in the ship's own frame.
public static class KwWaterlineShape
{
    private const float Band = 0.06f;
    private static readonly Color Paint = new Color(1f, 0.25f, 0.2f, 0.8f);

    public static KwWaterlineDraw Of(KwBlueprint ship, KwWaterline line)
    {
        var draw = new KwWaterlineDraw();
        KwBpHull raw = KwBpHull.Measure(ship);
        Vector3 origin = raw.Origin;
        KwBlueprint own = KwShipData.Rebased(ship, origin);
        var rings = KwHullSlices.Rings(own, KwBpHull.Measure(own));
        foreach (float side in new[] { 1f, -1f })
            for (int r = 0; r < rings.Count; r++)
            {
                float z = rings[r].Z + origin.z, y = line.At(z);
                float half = KwSectionMath.Breadth(rings[r].Shape, y - origin.y) / 2f;
                // Each ring adds the band's low and high edge; each pair of rings after the first a quad.
                draw.Points.Add(new Vector3(origin.x + side * half, y - Band / 2f, z));
                draw.Points.Add(new Vector3(origin.x + side * half, y + Band / 2f, z));
                draw.Colors.Add(Paint);
                draw.Colors.Add(Paint);
                int at = draw.Points.Count - 4;
                if (r > 0 && half > 0f) draw.Triangles.AddRange(new[] { at, at + 1, at + 3, at, at + 3, at + 2 });
            }
        return draw;
    }
}
