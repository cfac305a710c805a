using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside;

// Where a boarding ladder goes on a ship: what it stands on, where along the hull and on which
// side, the heights of its foot, its top and the water there, the hull's profile under it and
// how far out from the hull it stands.

public sealed class KwShipLadderPlan
{
    public const string OnDeck = "deck";
    public const string AtDoorway = "doorway";
    public const string OnRoof = "roof";
    public const string Widest = "widest";

    // Past the widest point of the hull by this much.
    public const float Clear = 0.06f;

    public KwShipLadderPlan(string kind, float along, float side, float foot, float top,
        float water, List<Vector2> profile, float widest, Vector3 target, float slope = 0f)
    {
        Kind = kind;
        Along = along;
        Side = side;
        Foot = foot;
        Top = top;
        Water = water;
        Profile = profile;
        // The stored reach is already past the hull, so callers use `Out` and never add `Clear`
        // again.
        Out = widest + Clear;
        Target = target;
        // `Clear` doubles as the slope threshold: a lean of 0.06 or less per metre is dropped to
        // zero.
        Slope = Mathf.Abs(slope) > Clear ? slope : 0f;
    }

    // How far the ladder leans per metre up; a slope no bigger than `Clear` counts as zero.
    public float Slope { get; }

    public string Kind { get; }          // what it stands on: `OnDeck`, `AtDoorway`, `OnRoof` or `Widest`
    public float Along { get; }          // where along the hull

    // Which side: positive is port, negative starboard.
    public float Side { get; }

    // The heights of the ladder's foot and top.
    public float Foot { get; }

    public float Top { get; }

    // Height of the water at this place on the ship, in the same terms as the two above.
    public float Water { get; }

    // The hull's outboard line under it, as (height, reach) points going up.
    public List<Vector2> Profile { get; }

    public float Out { get; }            // the widest reach plus `Clear`
    public Vector3 Target { get; }       // where the climb ends

    /// <summary>
    /// `ToUnity` takes kit coordinates (along, side, height); the top sits `Out` from the middle on
    /// the ladder's side.
    /// </summary>
    public Vector3 TopAt => KwMesh.ToUnity(new Vector3(Along, Side * Out, Top));
    public Vector3 TargetAt => KwMesh.ToUnity(Target);

    // Which way is outboard at the ladder, tilted by its slope.
    public Vector3 Outboard => KwMesh.ToUnity(new Vector3(-Slope, Side, 0f).normalized);

    // How far the hull's own line under it reaches at that height.
    public float HullAt(float z)
    {
        // An empty profile means no hull reach, so zero.
        if (Profile.Count == 0) return 0f;
        // The profile must go up in height. A height below the first point clamps to the first
        // reach through `InverseLerp`, and one above the last takes the last reach.
        for (int i = 0; i + 1 < Profile.Count; i++)
            if (z <= Profile[i + 1].x)
                return Mathf.Lerp(Profile[i].y, Profile[i + 1].y, Mathf.InverseLerp(Profile[i].x, Profile[i + 1].x, z));
        return Profile[Profile.Count - 1].y;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point the same whatever the machine's locale.
    /// </summary>
    public override string ToString()
        => string.Format(CultureInfo.InvariantCulture,
            "{0} at {1:0.00} m along on the {2} side, {3:0.00} to {4:0.00} m (water {5:0.00}), {6:0.00} m out; the climb to ({7:0.00}, {8:0.00}, {9:0.00})",
            Kind, Along, Side > 0f ? "port" : "starboard", Foot, Top, Water, Out, Target.x, Target.y, Target.z);
}
