using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Blends two hull cross-sections into one lying halfway between them. Each
/// section is a closed perimeter whose first half is one side of the hull and
/// whose second half mirrors it. The blend takes the first halves and matches
/// them by their share of arc length. At every share used by either shape, the
/// blend is the midpoint of the two, mirrored across the centreline.
/// </summary>
public static class KwSectionBlend
{
    // Shares closer than this are one and the same station.
    private const float Same = 0.0001f;

    /// <summary>
    /// The section halfway between the two. Both must stand as sections: four
    /// or more points, an even count. Otherwise the longer one is kept.
    /// </summary>
    public static Vector2[] Middle(Vector2[] a, Vector2[] b)
    {
        // A half must have at least two points, so four is the least a mirrored perimeter can
        // have; an odd count has no clean half to mirror.
        if (a.Length < 4 || b.Length < 4 || a.Length % 2 != 0 || b.Length % 2 != 0)
        {
            return a.Length < b.Length ? b : a;
        }

        var fore = Half(a);
        var aft = Half(b);
        var shareA = Shares(fore);
        var shareB = Shares(aft);
        var shares = Merged(shareA, shareB);
        // Each merged share gives one point on each side, so the result always has an even count
        // of at least four.
        var shape = new Vector2[shares.Count * 2];

        for (var i = 0; i < shares.Count; i++)
        {
            // The midpoint of the two shapes at the same share of arc length,
            // mirrored onto the other side.
            var point = (At(fore, shareA, shares[i]) + At(aft, shareB, shares[i])) / 2f;

            shape[i] = point;
            // The mirror fills the array from the far end, so the second half runs back down the
            // other side in reverse order and the perimeter stays closed.
            shape[shape.Length - 1 - i] = new Vector2(-point.x, point.y);
        }

        return shape;
    }

    private static Vector2[] Half(Vector2[] shape)
    {
        var copy = new Vector2[shape.Length / 2];
        // Only the first half is kept; the mirrored half is rebuilt from it, so any asymmetry in
        // the second half is dropped.
        System.Array.Copy(shape, copy, copy.Length);
        return copy;
    }

    // Each point at its fraction of the half's arc length, both ends 0 and 1;
    // evenly spread where the half has no length.
    private static float[] Shares(Vector2[] half)
    {
        var shares = new float[half.Length];

        for (var i = 1; i < half.Length; i++)
        {
            shares[i] = shares[i - 1] + Vector2.Distance(half[i - 1], half[i]);
        }

        var length = shares[half.Length - 1];

        for (var i = 0; i < half.Length; i++)
        {
            // Dividing by the total gives 0 at the first point and 1 at the last, e.g. segments of
            // 1 and 3 give shares 0, 0.25, 1.
            shares[i] = length > 1e-5f ? shares[i] / length : i / (float)(half.Length - 1);
        }

        return shares;
    }

    // Both ends, in order, each station of either shape once.
    private static List<float> Merged(float[] a, float[] b)
    {
        var shares = new List<float>(a);
        shares.AddRange(b);
        shares.Sort();

        var merged = new List<float>();

        foreach (var share in shares)
        {
            // Duplicates within Same collapse into the first of the run, so both shapes' ends at 0
            // appear once.
            if (merged.Count == 0 || share - merged[merged.Count - 1] > Same)
            {
                merged.Add(share);
            }
        }

        // The last station is forced to the largest share, so a near-1 station absorbed by an
        // earlier one still ends the blend exactly at the end.
        merged[merged.Count - 1] = shares[shares.Count - 1];
        return merged;
    }

    /// <summary>
    /// The point at the given share along the half. It is interpolated
    /// straight between the two points around it and clamped to either end.
    /// </summary>
    private static Vector2 At(Vector2[] half, float[] shares, float share)
    {
        var segment = 0;

        // Stops at the last segment, so a share past the end extrapolates no further than the
        // final segment's far point.
        while (segment < half.Length - 2 && shares[segment + 1] < share)
        {
            segment++;
        }

        // A zero-length segment, as from repeated points, returns its start instead of dividing by
        // zero.
        var length = shares[segment + 1] - shares[segment];

        return Vector2.Lerp(
            half[segment],
            half[segment + 1],
            length > 1e-6f ? (share - shares[segment]) / length : 0f);
    }
}
