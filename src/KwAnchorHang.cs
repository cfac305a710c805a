using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Where the ring hangs, once the spot on the side is known.
///
/// It tries the spot itself first, then sets it out a step at a time up to
/// <see cref="Farthest"/>, drops the ring, and checks the way down to the keel's depth.
/// </summary>
public static class KwAnchorHang
{
    public const float Drop = 0.32f;
    public const float Farthest = 0.6f;
    public const float Steps = 0.05f;
    public const float Lean = 30f;
    const float Clearance = 0.04f;
    const float LeanStep = 6f;

    static List<Vector3> points;

    /// <summary>
    /// How far it was set out, the ring, the stock direction and the up direction, for
    /// the first that fits.
    /// </summary>
    public static (float Set, Vector3 Ring, Vector3 Stock, Vector3 Up)? Find(
        KwAnchorShip ship, KwAnchorSpot spot, out string why)
    {
        why = null;
        // Found once, since the spot's station does not change as it is set out.
        float keel = Keel(spot);
        // Set it out, and drop it, a step at a time, up to 60 cm clear of the spot.
        for (float set = 0f; set <= Farthest + 0.001f; set += Steps)
        {
            Vector3 laid = spot.Outer + spot.Outward * set;
            Vector3 tip = laid - new Vector3(0f, 0f, Drop);
            // The way out from the spot, the drop, and the way down to the keel's depth
            // all have to be clear.
            string fell = set > 0f ? KwAnchorRoute.Run(ship, spot.Outer, laid, true, false) : null;
            if (fell == null)
            {
                fell = KwAnchorRoute.Run(ship, laid, tip, true, false)
                    ?? KwAnchorRoute.Run(ship, tip,
                        new Vector3(tip.x, tip.y, Mathf.Min(keel, tip.z)), true, false);
            }
            // Only the first reason is kept, so the report names the nearest failure, not the
            // last.
            if (fell != null) { why ??= fell; continue; }

            // The ring is the dropped tip, 32 cm under the laid point; set comes back as the arm's
            // reach.
            var held = Hung(ship, spot, tip, ref why);
            if (held != null) return (set, tip, held.Value.Along, held.Value.No);
        }
        return null;
    }

    /// <summary>The deepest the keel runs at that station.</summary>
    static float Keel(KwAnchorSpot spot)
    {
        KwAnchorHull hull = spot.Hull;
        // Only the station's x is kept; y is zeroed so the point lies on the middle line at the
        // hull's lowest depth.
        Vector3 under = new Vector3(hull.Pose.Local(spot.At).x, 0f, hull.Bottom);
        return hull.Pose.Out(under).z;
    }

    /// <summary>
    /// How the anchor hangs at the ring. Straight down first, then leaned out a step at
    /// a time up to <see cref="Lean"/>, with the stock along the side or lowered outward.
    ///
    /// The first thing in the way is kept to report.
    /// </summary>
    static (Vector3 Along, Vector3 No)? Hung(KwAnchorShip ship, KwAnchorSpot spot, Vector3 ring,
        ref string why)
    {
        // Leans of 0, 6, 12, … 30 degrees, six tries, each with two stock turns.
        for (float lean = 0f; lean <= Lean + 0.001f; lean += LeanStep)
        {
            float tip = lean * Mathf.Deg2Rad;
            // Hoist tilts away from vertical against the outward direction, so the anchor's foot
            // swings in under the side as it leans.
            Vector3 hoist = new Vector3(0f, 0f, Mathf.Cos(tip))
                          - spot.Outward * Mathf.Sin(tip);
            // Lowered stays at right angles to hoist, so the stock and up directions remain square
            // at every lean.
            Vector3 lowered = spot.Outward * Mathf.Cos(tip)
                             + new Vector3(0f, 0f, Mathf.Sin(tip));
            foreach (Vector3 turn in new[] { spot.Along, lowered })
            {
                string block = Anchor(ship, ring, turn, hoist);
                if (block == null) return (turn, hoist);
                why ??= block;
            }
        }
        return null;
    }

    /// <summary>
    /// Whether the anchor's shape fits at the ring, turned by the stock and up
    /// directions: the first thing in the way, or null.
    /// </summary>
    public static string Anchor(KwAnchorShip ship, Vector3 ring, Vector3 stock, Vector3 up)
    {
        Vector3 across = Vector3.Cross(up, stock).normalized;
        // Solids are gathered once along the ring's 1.04 m fall with a 0.54 m reach, so each shape
        // point tests only nearby solids.
        List<KwAnchorSolid> near = ship.Near(ring, ring - up * 1.04f, 0.54f);
        // The shape points are built once and shared by every later call.
        points ??= KwAnchorShapes.Points();
        foreach (Vector3 p in points)
        {
            string block = KwAnchorShip.Blocker(ring + stock * p.x + across * p.y + up * p.z, Clearance, true, near);
            if (block != null) return block;
        }
        return null;
    }
}
