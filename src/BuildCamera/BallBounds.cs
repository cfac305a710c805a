using UnityEngine;

namespace BuildCamera;

/// <summary>
/// A ball around a fixed point, the same size wherever the point moves to.
/// </summary>
internal sealed class BallBounds : ICameraBounds
{
    /// <summary>
    /// The centre never moves once built, so the ball stays where it was placed even if the player
    /// walks away.
    /// </summary>
    public BallBounds(Vector3 centre, float radius)
    {
        Centre = centre;
        Radius = radius;
    }

    /// <summary>Where the ball is</summary>
    public Vector3 Centre { get; }

    /// <summary>How far it reaches</summary>
    public float Radius { get; }

    /// <inheritdoc/>
    public Vector3 Clamp(Vector3 point) => Bounds.Within(Centre, point, Radius);
}
