using UnityEngine;

namespace Broadside;

/// <summary>Everything the body pose takes from one tick: where the hands are asked for,
/// and how much the pose leans and twists.</summary>
public readonly struct KwHelmHold
{
    /// <summary>
    /// A null hand leaves that arm to the animation.
    /// </summary>
    public KwHelmHold(Vector3? left, Vector3? right, float lean, float twist)
    {
        Left = left;
        Right = right;
        Lean = lean;
        Twist = twist;
    }

    public Vector3? Left { get; }
    public Vector3? Right { get; }

    /// <summary>Degrees: the lean turns round the body's side axis, the twist round its up
    /// axis.</summary>
    public float Lean { get; }
    public float Twist { get; }
}
