using UnityEngine;

namespace Broadside;

/// <summary>
/// A point on the hull: where it is, which way is out, and where it lies in girth, along the hull and
/// between sheer and keel.
/// </summary>
public readonly struct KwGirthPoint {
    public KwGirthPoint(Vector3 at, Vector3 outward, float girth, float along, float sheer, float keel) {
        At = at;
        Out = outward;
        Girth = girth;
        Along = along;
        Sheer = sheer;
        Keel = keel;
    }

    public Vector3 At { get; }
    public Vector3 Out { get; }
    public float Girth { get; }
    public float Along { get; }
    public float Sheer { get; }
    public float Keel { get; }

    /// <summary>Between two points, unclamped; the outward direction is renormalized.</summary>
    public static KwGirthPoint Lerp(KwGirthPoint a, KwGirthPoint b, float f) =>
        new KwGirthPoint(
            Vector3.LerpUnclamped(a.At, b.At, f),
            Vector3.LerpUnclamped(a.Out, b.Out, f).normalized,
            a.Girth + (b.Girth - a.Girth) * f,
            a.Along + (b.Along - a.Along) * f,
            a.Sheer + (b.Sheer - a.Sheer) * f,
            a.Keel + (b.Keel - a.Keel) * f);
}
