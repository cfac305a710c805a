using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Lays a hull plank's texture along the ship's broadside axis, from the piece's placed
/// position and heading, so the grain runs on from plank to plank whichever way each was laid.
/// Each vertex's row comes from the mesh's third UV channel, which is cleared afterwards.
/// </summary>
public static class KwPlankShift
{
    /// <summary>
    /// 360 / 2.25 = 160 headings.
    /// </summary>
    public const float HeadingStep = 2.25f;

    // The heading, in degrees from the bow's north, at which the hull's side changes over.
    private const float Turn = 101.25f;

    /// <summary>One plank strake, rotated as laid.</summary>
    public static void Apply(Mesh mesh, Transform part)
    {
        Apply(mesh, part.position, part.forward);
    }

    /// <summary>One plank strake, from its placed pose alone: the body's too, where no scene object stands yet.</summary>
    public static void Apply(Mesh mesh, Vector3 position, Vector3 forward)
    {
        List<Vector2> uv = new List<Vector2>();
        List<Vector2> rows = new List<Vector2>();
        mesh.GetUVs(0, uv);
        mesh.GetUVs(2, rows);
        Apply(uv, rows, position, forward);
        mesh.SetUVs(0, uv);
        // The row channel is cleared once used, so the mesh cannot apply it twice.
        mesh.uv3 = null;
    }

    /// <summary>The per-vertex version, rotating what is already there in place.</summary>
    public static void Apply(List<Vector2> uv, List<Vector2> rows, Vector3 position, Vector3 forward)
    {
        (Vector3 axis, float sign) = Axis(forward);
        // Grain start repeats every 64 metres along the axis, so distant planks stay in a small
        // coordinate range.
        float along = KwUv.Plank(Mathf.Repeat(Vector3.Dot(position, axis), 64f));
        for (int i = 0; i < uv.Count; i++)
        {
            Vector2 row = i < rows.Count ? rows[i] : Vector2.zero;
            // The row's y is flipped with the side, so rows run the same way across the hull on
            // both sides.
            float across = KwUv.RowStart(Mathf.RoundToInt(row.x), Mathf.RoundToInt(row.y * sign));
            uv[i] = new Vector2(along + sign * uv[i].x + across, uv[i].y);
        }
    }

    /// <summary>
    /// The broadside axis, snapped to steps of <see cref="HeadingStep"/> degrees, and which
    /// side it is read from: 1 for one side of the hull, -1 for the other, whose heading is
    /// turned half round.
    /// </summary>
    public static (Vector3 axis, float sign) Axis(Vector3 forward)
    {
        // The compass heading: forward = (sin h, 0, cos h) reads atan2(x, z) = h.
        float bow = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        // Headings within 180° after Turn - 180 = -78.75° count as one side; the rest are turned
        // half round.
        bool starboard = Mathf.Repeat(bow - (Turn - 180f), 360f) < 180f;
        float heading = Mathf.Round((starboard ? bow : bow + 180f) / HeadingStep) * HeadingStep * Mathf.Deg2Rad;
        return (new Vector3(Mathf.Sin(heading), 0, Mathf.Cos(heading)), starboard ? 1 : -1);
    }
}
