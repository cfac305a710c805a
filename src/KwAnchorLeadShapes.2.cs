using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The fittings where the cable leaves the hull: a timber chock with a metal saddle,
/// horns and lips, or a hawse pipe with a flange at each end; the arm out to the
/// hawse, and an eye for a deck lead.
/// </summary>
public static class KwAnchorLeadShapes
{
    public const float SeatLong = 0.12f;
    const float SeatOver = 0.04f;
    /// <summary>
    /// The saddle's foot sits 1.5 cm under the 4 cm seat top.
    /// </summary>
    const float SeatHigh = 0.04f - 0.015f;
    const float Horn = 0.09f;
    const float HornThick = 0.015f;
    const float HornHigh = 0.12f;   // 12 cm, for the ring
    const float LipRadius = 0.022f;
    const float Bore = 0.06f;
    const float Flange = 0.11f;
    const float Collar = 0.04f;
    const int Round = 12;

    public static void Draw(KwAnchorLead lead, MeshBuilder wood, MeshBuilder metal, MeshBuilder dark)
    {
        KwAnchorSpot spot = lead.Spot;
        if (spot.Pipe) Pipe(spot, metal, dark);
        else Chock(spot, wood, metal);
        if (lead.Reach > 0f) Arm(lead, metal);
        // The eye stands between the windlass, Deck[0], and Deck[2], the next point after the
        // turn.
        if (lead.DeckLead is Vector3 eye) Eye(eye, lead.Deck[0], lead.Deck[2], metal);
    }

    static void Chock(KwAnchorSpot s, MeshBuilder wood, MeshBuilder metal)
    {
        var up = new Vector3(0f, 0f, 1f);
        Vector3 outward = s.Outward, along = s.Along;
        // Centres the timber between inset and outset, so it spans from the inner face to the
        // outer one.
        float back = (s.Outset - s.Inset) / 2f;
        float half = (s.Inset + s.Outset) / 2f;
        Block(wood, s.At + outward * back + up * 0.0125f, outward, along,
            half + 0.04f, 0.12f, 0.0125f);
        // metal: a saddle over the timber, with the hole for the cable through it
        float low = 0.0575f, length = half + 0.07f;
        // The saddle runs from SeatHigh up to low, 5.75 cm, centred halfway with a half-height of
        // (low − SeatHigh)/2.
        Block(metal, s.At + outward * back + up * ((SeatHigh + low) / 2f),
            outward, along, length, Bore, (low - SeatHigh) / 2f);
        // and the horns and the lips the cable hooks over
        foreach (float d in new float[] { -1f, 1f })
            Block(metal, s.At + outward * back + along * (d * Horn) + up * ((SeatHigh + HornHigh) / 2f),
                outward, along, length + LipRadius, HornThick, (HornHigh - SeatHigh) / 2f);
        foreach (Vector3 lip in new[] { s.Inner, s.Outer })
        {
            // The lips hang 4.45 cm under each end of the spot.
            Vector3 at = lip - up * 0.0445f;
            Solid.Log(metal, at - along * Horn, at + along * Horn, LipRadius, 8);
        }
    }

    // The pipe through the side, with a flange at each end and a dark throat.
    static void Pipe(KwAnchorSpot s, MeshBuilder metal, MeshBuilder dark)
    {
        Vector3 outward = s.Outward;
        Tube(metal, s.Inner, s.Outer, outward, Bore);
        // One flange at the outset with sign +1, one at the inset with −1, so each collar points
        // away from the side.
        foreach (var (d, sign) in new[] { (s.Outset, 1f), (-s.Inset, -1f) })
        {
            Vector3 flangeAt = s.At + outward * d;
            Tube(metal, flangeAt - outward * (sign * 0.04f), flangeAt + outward * (sign * 0.012f),
                outward, Flange);
            Ring(metal, flangeAt + outward * (sign * 0.012f), outward, Bore, Flange);
            // The dark disc sits 6 mm out, short of the 12 mm flange face, filling the bore.
            Ring(dark, flangeAt + outward * (sign * 0.006f), outward, 0f, Bore);
        }
    }

    /// <summary>
    /// The iron arm out to the hawse, a cross bar at its end, and a brace down to the
    /// knee when there is one.
    /// </summary>
    static void Arm(KwAnchorLead lead, MeshBuilder metal)
    {
        KwAnchorSpot s = lead.Spot;
        // Arm and bar hang 5.25 cm under the spot; the brace starts twice as deep, under the bar.
        var up = new Vector3(0f, 0f, 0.0525f);
        Solid.Log(metal, s.Outer - up, lead.Hawse - up, 0.028f, 8);
        Solid.Log(metal, lead.Hawse - up - s.Along * 0.05f, lead.Hawse - up + s.Along * 0.05f, 0.03f, 10);
        if (lead.Knee is Vector3 knee)
            Solid.Log(metal, lead.Hawse - up * 2f, knee, LipRadius, 8);
    }

    /// <summary>A working lead on its own: an eye over the deck, and the block under it.</summary>
    static void Eye(Vector3 eye, Vector3 from, Vector3 to, MeshBuilder metal)
    {
        var up = new Vector3(0f, 0f, 1f);
        Vector3 along = to - from;
        along = new Vector3(along.x, along.y, 0f).normalized;
        Vector3 across = new Vector3(-along.y, along.x, 0f);
        Vector3 at = eye - up * 0.14f;
        Block(metal, at + up * 0.01f, along, across, Horn, 0.07f, 0.01f);
        Solid.Log(metal, at + up * 0.02f, eye - up * 0.05f, 0.016f, 6);
        for (int i = 0; i < 8; i++)
        {
            // Eight 45° steps make a full loop across the run.
            float a = i * Mathf.PI / 4f, b = (i + 1) * Mathf.PI / 4f;
            Solid.Log(metal, eye + (across * Mathf.Cos(a) + up * Mathf.Sin(a)) * 0.05f,
                     eye + (across * Mathf.Cos(b) + up * Mathf.Sin(b)) * 0.05f, 0.014f, 5);
        }
    }

    static void Block(MeshBuilder b, Vector3 c, Vector3 o, Vector3 a, float ho, float ha, float hz)
    {
        Vector3 out1 = o * ho, alo = a * ha, up = new Vector3(0f, 0f, hz);
        Solid.Hexa(b, new[]
        {
            c - out1 - alo - up, c + out1 - alo - up, c + out1 + alo - up, c - out1 + alo - up,
            c - out1 - alo + up, c + out1 - alo + up, c + out1 + alo + up, c - out1 + alo + up
        });
    }

    static void Tube(MeshBuilder b, Vector3 from, Vector3 to, Vector3 o, float radius)
    {
        var (u, v) = Square(o);
        for (int i = 0; i < Round; i++)
        {
            Vector3 p = Rim(u, v, i, radius), q = Rim(u, v, i + 1, radius);
            b.Polygon(new List<Vector3> { from + p, to + p, to + q, from + q },
                      new List<Vector2> { Vector2.zero, Vector2.right, Vector2.one, Vector2.up });
        }
    }

    /// <summary>A flat plate from the inside tube out to the flange, facing along o.</summary>
    static void Ring(MeshBuilder b, Vector3 at, Vector3 o, float inner, float outer)
    {
        var (u, v) = Square(o);
        for (int i = 0; i < Round; i++)
        {
            var quad = new List<Vector3>
            {
                at + Rim(u, v, i, inner), at + Rim(u, v, i, outer),
                at + Rim(u, v, i + 1, outer), at + Rim(u, v, i + 1, inner)
            };
            b.Polygon(quad, Solid.Planar(quad));
        }
    }

    /// <summary>Two directions at right angles to o.</summary>
    static (Vector3 U, Vector3 V) Square(Vector3 o) => (new Vector3(-o.y, o.x, 0f).normalized, new Vector3(0f, 0f, 1f));

    static Vector3 Rim(Vector3 u, Vector3 v, int i, float radius)
    {
        float a = i * 2f * Mathf.PI / Round;
        return (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * radius;
    }
}
