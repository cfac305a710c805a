using UnityEngine;

namespace BuildCamera;

/// <summary>
/// A line along the way down, kept with what it is carried to.
/// </summary>
internal sealed class SegmentBounds : ICameraBounds
{
    public SegmentBounds(Vector3 from, Vector3 to, float radius)
    {
        From = from;
        To = to;
        Radius = radius;
    }

    /// <summary>One end</summary>
    public Vector3 From { get; }

    /// <summary>The other</summary>
    public Vector3 To { get; }

    /// <summary>How far it reaches</summary>
    public float Radius { get; }

    /// <inheritdoc/>
    public Vector3 Clamp(Vector3 point) => Bounds.Within(Nearest(point), point, Radius);

    /// <summary>
    /// The point on the line nearest to the one given, so the radius is measured from the line.
    /// </summary>
    /// <param name="point">Where from</param>
    /// <returns>The point on the line</returns>
    public Vector3 Nearest(Vector3 point)
    {
        Vector3 along = To - From;
        float squaredLength = along.sqrMagnitude;
        // Ends closer than 1 mm apart (squared length under 1e-6) are taken as a single point,
        // which also avoids dividing by zero.
        if (squaredLength < 1e-6f)
        {
            return From;
        }

        // The fraction is clamped to 0..1 so the nearest point never passes an end. From (0,0,0)
        // to (10,0,0), the point (15,3,0) gives 1.5, clamped to 1, so the result is (10,0,0).
        float fraction = Mathf.Clamp01(Vector3.Dot(point - From, along) / squaredLength);
        return From + (along * fraction);
    }
}

internal static class Bounds
{
    /// <summary>
    /// Brings a point back to within a radius of a reference point, leaving it where it is
    /// when it is already inside.
    /// </summary>
    /// <param name="centre">The reference point</param>
    /// <param name="point">The point placed</param>
    /// <param name="radius">How far away it may be at most</param>
    /// <returns>The point, or the nearest point inside the radius</returns>
    public static Vector3 Within(Vector3 centre, Vector3 point, float radius)
    {
        Vector3 away = point - centre;
        // Comparing squared lengths saves a square root. A point exactly on the radius counts as
        // inside and is returned unchanged.
        return away.sqrMagnitude <= radius * radius
            ? point
            : centre + (away.normalized * radius);
    }
}
