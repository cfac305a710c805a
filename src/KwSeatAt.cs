using UnityEngine;

namespace Broadside;

/// The seat a part sits in: the keel lines sampled from the part's own
/// spot and facing, put onto the part's spans. Origin and Forward are the
/// part's own.
public readonly struct KwSeatAt
{
    public KwSeatAt(KwKeelLines keels, Vector3 origin,
        Vector3 forward)
    {
        Keels = keels;
        Origin = origin;
        Forward = forward;
    }

    public KwKeelLines Keels { get; }

    public Vector3 Origin { get; }

    public Vector3 Forward { get; }

    /// Solid world, where it is: at a built part's real place.
    public static KwSeatAt World(Transform part)
        => new KwSeatAt(KwKeelLines.World(), part.position, part.forward);

    /// The span with its seat filled in from these keel lines.
    public KwSpan Seated(KwSpan span)
    {
        // The span is modified in place; if KwSpan is a struct, only the returned copy carries the
        // seat.
        span.Seat = Keels.Seat(Origin, Forward, span);
        return span;
    }

    /// The lines' rise at the origin.
    public float Climb => Keels.Climb(Origin);
}
