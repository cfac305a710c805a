using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Pure geometry of an opening: what each shape is, which covers fit, and
/// the ring it makes. Each shape is a ring in its surface's own terms -
/// metres along and up - fitted onto the surface where it has one.
/// </summary>
public static class KwOpeningShape
{
    /// <summary>Facets on a full turn of a round opening's ring.</summary>
    public const int RoundSides = 20;

    /// <summary>Facets across an arch's crown.</summary>
    public const int ArchSides = 10;

    /// <summary>A door stands between these, for width or for height.</summary>
    public const float DoorMinWide = 1.2f;
    public const float DoorMaxWide = 2.4f;
    public const float DoorMinHigh = 1.6f;
    public const float DoorMaxHigh = 2.4f;

    /// <summary>A door's standard width and height.</summary>
    public const float DoorWide = 1.3f;
    public const float DoorHigh = 1.9f;

    /// <summary>The least size of an opening.</summary>
    public const float Least = 0.25f;

    /// <summary>The most size of an opening.</summary>
    public const float Most = 1.5f;

    /// <summary>Whether an advanced hole site's shape is one Broadside can cut.</summary>
    public static bool Known(string shape)
        => shape == "door" || shape == "round" || shape == "square" || shape == "rect" || shape == "arch";

    /// <summary>
    /// Whether a hole site may carry this cover: a door takes a door, a round
    /// opening a lid, and any other shape a flap (up or down) or shutters.
    /// Every shape may have none.
    /// </summary>
    public static bool Covers(string shape, string cover) => shape switch
    {
        "door" => cover is "none" or "door" or "door2",
        "round" => cover is "none" or "lid",
        _ => cover is "none" or "up" or "down" or "shutters"
    };

    /// <summary>
    /// An opening's ring grown by <paramref name="grow"/> metres - negative to
    /// shrink it - and fitted onto its surface where it has one.
    /// </summary>
    public static List<Vector2> Outline(KwOpening o, float grow)
    {
        var ring = Own(o, grow);
        var wall = o.Surface;
        // An opening with no surface keeps its own flat ring.
        return wall == null ? ring : ring.ConvertAll(p => wall.Fit(o, p));
    }

    /// <summary>
    /// An opening's ring on its own terms, grown by <paramref name="grow"/>
    /// metres: a circle for a round one, sides and a half circle for an arch
    /// tall enough to carry it, and a rectangle otherwise.
    /// </summary>
    public static List<Vector2> Own(KwOpening o, float grow)
    {
        // Growing moves each side outward by grow; the round and arch cases grow their radius by
        // the same amount.
        float u0 = o.U0 - grow, u1 = o.U1 + grow;
        float sill = o.Sill - grow, top = o.Top + grow;
        if (o.Shape == "round")
        {
            // The round opening's ring stands on its sill.
            return Circle(new Vector2(o.U, o.Sill + o.Width / 2f), o.Width / 2f + grow, RoundSides, 0f, 360f);
        }
        // An arch needs height for its crown plus 0.01 of side; a lower one is cut as a rectangle.
        if (o.Shape == "arch" && o.Height >= o.Width / 2f + 0.01f)
        {
            // Sides up to the spring, where a semicircle on the core's width
            // spans it exactly.
            float radius = o.Width / 2f + grow;
            var core = new Vector2(o.U, o.Top - o.Width / 2f);
            var outline = new List<Vector2> { new(u0, sill), new(u1, sill) };
            // The crown runs from 0 to 180 degrees with both ends included, closing back towards
            // the sill's left corner.
            outline.AddRange(Circle(core, radius, ArchSides, 0f, 180f, last: true));
            return outline;
        }
        return new List<Vector2> { new(u0, sill), new(u1, sill), new(u1, top), new(u0, top) };
    }

    static List<Vector2> Circle(Vector2 centre, float r, int sides, float from, float to, bool last = false)
    {
        var pts = new List<Vector2>();
        // An open arc adds one more point so that its far end is included; a full circle leaves it
        // out because it would repeat the first point.
        for (int i = 0; i < sides + (last ? 1 : 0); i++)
        {
            float a = (from + (to - from) * i / sides) * Mathf.Deg2Rad;
            pts.Add(centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
        }
        return pts;
    }

    /// <summary>An opening ring's area in square metres.</summary>
    public static float Area(KwOpening o) => Mathf.Abs(Signed(Own(o, 0f)));

    /// <summary>A ring's area in square metres, signed by the way it turns.</summary>
    public static float Signed(List<Vector2> ring)
    {
        float sum = 0f;
        for (int i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            // The shoelace sum; a counter-clockwise ring comes out positive.
            sum += a.x * b.y - b.x * a.y;
        }
        return sum / 2f;
    }

    /// <summary>A ring's extent on each axis, in the same terms it is set out in.</summary>
    public static Rect Bounds(List<Vector2> ring)
    {
        // An empty ring gives an inverted rect built from the max and min float values.
        float lo = float.MaxValue, hi = float.MinValue, floor = float.MaxValue, ceiling = float.MinValue;
        foreach (var p in ring)
        {
            lo = Mathf.Min(lo, p.x);
            hi = Mathf.Max(hi, p.x);
            floor = Mathf.Min(floor, p.y);
            ceiling = Mathf.Max(ceiling, p.y);
        }
        return Rect.MinMaxRect(lo, floor, hi, ceiling);
    }
}
