namespace Broadside;

/// <summary>One station of a hull: where it stands along the hull, and its half-breadth from
/// keel to sheer.</summary>
public readonly struct Station
{
    /// <summary>
    /// The half array is shared, not copied.
    /// </summary>
    public Station(float x, UnityEngine.Vector2[] half) => (X, Half) = (x, half);

    public float X { get; }
    public UnityEngine.Vector2[] Half { get; }
}
