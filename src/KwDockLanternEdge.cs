using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Where a dock lantern's hanging point stands once the aim has found something: along a dock's side or
/// across its open end (<see cref="Dock"/>), or at a floor's edge over the water (<see cref="Floor"/>), and how
/// long its post must be to reach the ground (<see cref="Post"/>).
/// </summary>
public static class KwDockLanternEdge
{
    /// <summary>
    /// How far off a side the aimed point may lie and still be read as that side.
    /// </summary>
    public const float Zone = 1.2f;
    /// <summary>
    /// The clearance kept from a side's corners and from joined docks, and the depth the post reaches into the
    /// ground.
    /// </summary>
    public const float Clear = 0.3f;
    /// <summary>
    /// How far the ground must lie below the water's surface for a floor's edge to count as over the water.
    /// </summary>
    private const float Wet = 0.1f;

    /// <summary>
    /// The site beside a dock: the side nearest the aimed point; along a long side the middle between two
    /// stations (<see cref="Between"/>), across an open end a point kept off its corners (<see cref="Across"/>).
    /// </summary>
    public static KwDockLanternSite Dock(KwPier pier, Vector3 point)
    {
        var deck = KwPierDeck.Of(pier);
        if (deck == null || pier.Spec == null) {
            return KwDockLanternSite.Refused("This dock has not finished building here yet");
        }
        // Offsets measured along and across the deck from its start.
        var offset = point - deck.Start;
        var along = Vector3.Dot(offset, deck.Forward);
        var across = Vector3.Dot(offset, deck.Right);
        var half = deck.Width * 0.5f;
        // Distances to the four sides: the two long sides first, then the start end and the far
        // end. The order must match deck.Edges. With width 3 and across 1.2, the long sides give
        // 2.7 and 0.3.
        var legs = new[] { half + across, half - across, along, deck.Length - along };
        // On a tie, IndexOf picks the lower index.
        var side = Array.IndexOf(legs, Mathf.Min(legs));
        if (legs[side] > Zone) {
            return KwDockLanternSite.Refused("Aim at the dock's side where the lantern should stand");
        }
        var edge = deck.Edges[side];
        // Indices 2 and 3 are the dock's ends.
        bool end = side >= 2;
        if (end && !edge.Open) {
            return KwDockLanternSite.Refused("Another dock carries on from there");
        }
        // across + half runs from 0 at one long side to the full width at the other.
        float at = end ? Across(across + half, deck.Width) : Between(pier.Spec, along);
        if (!end && Meets(edge.Joins, at)) {
            return KwDockLanternSite.Refused("A dock branches off there");
        }
        // The point lies at metres from A along the edge.
        var spot = edge.A + (edge.B - edge.A).normalized * at;
        return KwDockLanternSite.At(new Vector3(spot.x, deck.Top, spot.z), edge.Outward, pier.Material, pier);
    }

    /// <summary>
    /// The middle between two neighbouring stations nearest the aimed point, or the dock's middle where that is
    /// nearer.
    /// </summary>
    private static float Between(KwPierSpec spec, float along)
    {
        // Starts at the dock's middle. A station midpoint replaces it only when strictly nearer,
        // and with fewer than two stations the middle stays.
        float best = spec.Length * 0.5f;
        for (int i = 0; i + 1 < spec.Stations; i++) {
            float mid = (spec.StationZ(i) + spec.StationZ(i + 1)) * 0.5f;
            if (Mathf.Abs(mid - along) < Mathf.Abs(best - along)) {
                best = mid;
            }
        }
        return best;
    }

    /// <summary>
    /// Across an open end: the point rounded to quarter metres and kept <see cref="Clear"/> off the corners; a
    /// narrow end takes its middle.
    /// </summary>
    private static float Across(float at, float width)
    {
        // An end 0.6 wide or less takes its middle.
        if (!(width > 0.6f)) {
            return width * 0.5f;
        }
        // With width 3, 1.13 rounds to 1.25 and 0.1 clamps to 0.3.
        return Mathf.Clamp(Mathf.Round(at / 0.25f) * 0.25f, Clear, width - Clear);
    }

    /// <summary>
    /// Whether a joined dock's span along this side comes within <see cref="Clear"/> of the point.
    /// </summary>
    private static bool Meets(IReadOnlyList<Vector2> joins, float at)
    {
        foreach (var join in joins) {
            // The join's span from x to y overlaps the stretch Clear either side of the point. A
            // join over 2 to 4 meets a point at 4.2, since 4 > 3.9.
            if (join.x < at + Clear && join.y > at - Clear) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A hanging point at a walkway's or a dance floor's outer edge, as the ladder's edge finds it; refused where
    /// the ground under it does not lie below the water.
    /// </summary>
    /// <returns>null where the floor has no edge at the spot.</returns>
    public static KwDockLanternSite Floor(Piece piece, RaycastHit hit)
    {
        var site = KwPierLadderEdge.Floor(piece, hit);
        if (site == null) {
            return null;
        }
        if (site.Why != null) {
            // The ladder's aim hints are swapped for the lantern's floor hint; other refusals pass
            // through unchanged.
            return KwDockLanternSite.Refused(site.Why.StartsWith("Aim", StringComparison.Ordinal) ? FloorHint : site.Why);
        }
        var made = KwDockLanternSite.At(site.Top, site.Outward, site.Kind, null);
        // A level below -1000 is read as no water at this spot.
        var liquid = Floating.GetLiquidLevel(new Vector3(made.Origin.x, KwPierAim.Sea, made.Origin.z), 0f, LiquidType.Water);
        var bottom = Bottom(made.Origin);
        // The ground must lie at least Wet below the water's surface.
        if (liquid < -1000f || bottom == null || bottom > liquid - Wet) {
            made.Why = "A dock lantern stands beside a dock, or a floor over the water";
        }
        return made;
    }

    private const string FloorHint = "Aim at the floor's edge where the lantern should stand";

    /// <summary>
    /// Sets the post's length from the site down into the ground, in 5 cm steps; the refusal when the ground is
    /// too deep, out of reach or too high.
    /// </summary>
    public static string Post(KwDockLanternSite site)
    {
        var bottom = Bottom(site.Origin);
        if (bottom == null) {
            return string.Format("Too deep here for the lantern's post ({0:0} m at most)", 20f);
        }
        // From the site down to the ground plus Clear, rounded up to 5 cm. For a site at 2.0 over
        // ground at -1.37, 3.67 / 0.05 = 73.4 becomes 74, giving 3.70. Taking 0.01 off keeps an
        // exact multiple such as 3.65 from rounding up a step.
        float length = Mathf.Ceil((site.Origin.y - bottom.Value + Clear) / 0.05f - 0.01f) * 0.05f;
        // Below 0.35 the ground is almost at the deck's height or above it.
        if (length < Clear + 0.05f) {
            return "The ground rises past the deck here";
        }
        // The length is written before the depth check, so it is set even on a site refused for
        // depth.
        site.Length = length;
        // 20.3 is 20 m of water plus Clear into the ground.
        if (!(length > 20.3f)) {
            return null;
        }
        return string.Format("Too deep here for the lantern's post ({0:0} m at most)", 20f);
    }

    /// <summary>
    /// The height of the ground under a point, or null when none lies within reach.
    /// </summary>
    private static float? Bottom(Vector3 at)
    {
        // The ray starts Wet above the point and runs 20.8, so ground is found down to 20.7 below
        // it.
        if (!Physics.Raycast(at + Vector3.up * Wet, Vector3.down, out var hit, 20.8f, Ground, QueryTriggerInteraction.Ignore)) {
            return null;
        }
        return hit.point.y;
    }

    private static readonly int Ground = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small");
}
