using UnityEngine;

namespace Broadside;

// Where a new part would stand: the point, the turn, whether it sits on a keel rest, and the keel body it takes.
public sealed class KwSite
{
    public KwSite(Vector3 point, Quaternion turn, bool onRest, KwKeelBody body)
    {
        Point = point;
        Turn = turn;
        OnRest = onRest;
        Body = body;
    }

    public Vector3 Point { get; }
    public Quaternion Turn { get; }
    public bool OnRest { get; }
    public KwKeelBody Body { get; }

    // A keel's origin is its bottom: on a rest that is the point, at a joint on the top line it is a depth below.
    public Vector3 KeelOrigin(float depth) => OnRest ? Point : Point + Vector3.down * depth;
}
