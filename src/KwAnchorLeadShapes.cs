using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The solid parts of a hanging plan, drawn where it hangs: the wooden chock or the
    // steel pipe by the rail, the arm reaching out from it, the eye laid in deck.
    public static class KwAnchorLeadShapes
    {
        /// <summary>
        /// Public and not used in this file; its value is shared with code elsewhere.
        /// </summary>
        public const float SeatLong = 0.12f;

        private const float SeatOver = 0.04f;
        private const float SeatHigh = 0.025f;
        private const float Horn = 0.09f;
        private const float HornThick = 0.015f;
        private const float HornHigh = 0.12f;
        private const float LipRadius = 0.022f;
        private const float Bore = 0.06f;
        private const float Flange = 0.11f;
        private const float Collar = 0.04f;
        private const int Round = 12;

        /// <summary>
        /// Draws a chock or a pipe, never both. The arm is drawn only for a positive reach, and the
        /// eye only when DeckLead has a value. The eye's direction comes from Deck[0] and Deck[2],
        /// so a plan with a DeckLead needs at least three deck points.
        /// </summary>
        public static void Draw(KwAnchorLead lead, MeshBuilder wood, MeshBuilder metal, MeshBuilder dark)
        {
            KwAnchorSpot spot = lead.Spot;
            if (spot.Pipe) Pipe(spot, metal, dark);
            else Chock(spot, wood, metal);
            if (lead.Reach > 0f) Arm(lead, metal);
            if (lead.DeckLead is Vector3 eye) Eye(eye, lead.Deck[0], lead.Deck[2], metal);
        }

        // A wooden base, a steel seat on it with a horn to either side, and a mouthpiece
        // across its inner and outer edge.
        private static void Chock(KwAnchorSpot s, MeshBuilder wood, MeshBuilder metal)
        {
            // In these shapes z is up, not Unity's y.
            Vector3 up = new(0f, 0f, 1f);

            // The wood first: it is what the steel stands on.
            Vector3 outward = s.Outward, along = s.Along;
            // The fittings run from -Inset to +Outset along Outward. For example, Inset 0.1 and
            // Outset 0.3 give back 0.1 and centre 0.2, so the block spans -0.1..0.3, plus SeatOver
            // (0.04) at each end.
            float back = (s.Outset - s.Inset) / 2f, centre = (s.Inset + s.Outset) / 2f;
            // The wood is centred at 0.0125 with a half-height of 0.0125, so it fills z 0..0.025.
            // That top is SeatHigh, where the steel starts.
            Block(wood, s.At + outward * back + up * 0.0125f, outward, along,
                centre + SeatOver, 0.12f, 0.0125f);

            // The steel seat stands on top of it, from the seat height to its own top.
            float top = 0.0575f;
            float bear = centre + 0.07f;
            // The steel fills SeatHigh..top: its centre is at (0.025+0.0575)/2 = 0.04125 and its
            // half-height is 0.01625.
            Block(metal, s.At + outward * back + up * ((SeatHigh + top) / 2f),
                outward, along, bear, Bore, (top - SeatHigh) / 2f);

            // The horns sit at ±Horn along the rail and rise from SeatHigh to HornHigh. They are
            // longer than the seat by LipRadius so that they cover the ends of the mouthpiece
            // logs.
            foreach (float side in new[] { -1f, 1f }) Block(metal, s.At + outward * back + along * (side * Horn) + up * ((SeatHigh + HornHigh) / 2f),
                outward, along, bear + LipRadius, HornThick, (HornHigh - SeatHigh) / 2f);

            // The mouthpiece spans the throat between the horns, and no more.
            foreach (Vector3 edge in new[] { s.Inner, s.Outer })
            {
                Vector3 c = edge - up * 0.0445f;
                // The log is 2·Horn = 0.18 long, from one horn's centre to the other's.
                Solid.Log(metal, c - along * Horn, c + along * Horn, LipRadius, 8);
            }
        }

        // A short tube through the side, with a flange and a lip at either end. `dark` is
        // a disc across each mouth, so the throat reads as a hole.
        private static void Pipe(KwAnchorSpot s, MeshBuilder metal, MeshBuilder dark)
        {
            Vector3 over = s.Outward;
            Tube(metal, s.Inner, s.Outer, over, Bore);

            // Each pair is the lip's offset along Outward and the way its flange faces: +Outset
            // faces out and -Inset faces in.
            foreach ((float dx, float side) in new[] { (s.Outset, 1f), (-s.Inset, -1f) })
            {
                Vector3 lip = s.At + over * dx;
                // The flange reaches 0.04 back into the side and stands 0.012 proud of the lip.
                Tube(metal, lip - over * (side * 0.04f), lip + over * (side * 0.012f), over, Flange);
                Ring(metal, lip + over * (side * 0.012f), over, Bore, Flange);
                // The black disc lies at 0.006, inside the flange's 0.012 stand-off, so the steel
                // ring face stays in front of it.
                Ring(dark, lip + over * (side * 0.006f), over, 0f, Bore);
            }
        }

        // The arm from the outer edge out to the hawse, a cross-bar at the hawse, and a
        // strut down to the knee where there is one.
        private static void Arm(KwAnchorLead lead, MeshBuilder metal)
        {
            KwAnchorSpot s = lead.Spot;
            Vector3 drop = new(0f, 0f, 0.0525f);

            Solid.Log(metal, s.Outer - drop, lead.Hawse - drop, 0.028f, 8);
            Solid.Log(metal, lead.Hawse - drop - s.Along * 0.05f, lead.Hawse - drop + s.Along * 0.05f, 0.03f, 10);
            // The strut starts at twice the drop (0.105 below the hawse), just under the
            // cross-bar.
            if (lead.Knee is Vector3 knee) Solid.Log(metal, lead.Hawse - drop * 2f, knee, LipRadius, 8);
        }

        // What the builder sees in the deck: a plate below the eye, a post up from it, and
        // a ring at the eye standing across the cable's way.
        private static void Eye(Vector3 eye, Vector3 from, Vector3 to, MeshBuilder metal)
        {
            Vector3 up = new(0f, 0f, 1f);
            Vector3 a = to - from;
            // The ring's direction is taken level. s is the level perpendicular to it, and the
            // ring stands in the plane of s and up.
            a = new Vector3(a.x, a.y, 0f).normalized;
            Vector3 s = new(-a.y, a.x, 0f);

            // The plate and the post.
            Vector3 end = eye - up * 0.14f;
            // The plate fills end..end+0.02, and the post rises from its top to 0.05 below the
            // eye. That is the ring's radius, so the post meets the ring's lowest point.
            Block(metal, end + up * 0.01f, a, s, Horn, 0.07f, 0.01f);
            Solid.Log(metal, end + up * 0.02f, eye - up * 0.05f, 0.016f, 6);

            // The ring, in eight pieces.
            for (int i = 0; i < 8; i++)
            {
                float from0 = i * Mathf.PI / 4f;
                float to0 = (i + 1) * Mathf.PI / 4f;
                Solid.Log(metal, eye + (s * Mathf.Cos(from0) + up * Mathf.Sin(from0)) * 0.05f,
                    eye + (s * Mathf.Cos(to0) + up * Mathf.Sin(to0)) * 0.05f, 0.014f, 5);
            }
        }

        /// <summary>
        /// ho, ha and hz are half-extents along o, a and z; o and a are expected to be unit and
        /// level. The bottom four corners come first, then the top four in the same order.
        /// </summary>
        private static void Block(MeshBuilder b, Vector3 c, Vector3 o, Vector3 a, float ho, float ha, float hz)
        {
            Vector3 oh = o * ho, ah = a * ha, zh = new(0f, 0f, hz);
            Solid.Hexa(b, new[]
            {
                c - oh - ah - zh, c + oh - ah - zh, c + oh + ah - zh, c - oh + ah - zh,
                c - oh - ah + zh, c + oh - ah + zh, c + oh + ah + zh, c - oh + ah + zh,
            });
        }

        // A twelve-sided tube from one end to the other about their line.
        private static void Tube(MeshBuilder b, Vector3 from, Vector3 to, Vector3 o, float radius)
        {
            (Vector3 u, Vector3 v) = Square(o);
            for (int i = 0; i < Round; i++)
            {
                // At i = Round-1, Rim(i+1) lands on angle 2π, so the last quad closes the tube.
                Vector3 p0 = Rim(u, v, i, radius), p1 = Rim(u, v, i + 1, radius);
                b.Polygon(new List<Vector3> { from + p0, to + p0, to + p1, from + p1 },
                    new List<Vector2> { Vector2.zero, Vector2.right, Vector2.one, Vector2.up });
            }
        }

        // A flat ring between two radii.
        private static void Ring(MeshBuilder b, Vector3 at, Vector3 o, float inner, float outer)
        {
            (Vector3 u, Vector3 v) = Square(o);
            for (int i = 0; i < Round; i++)
            {
                List<Vector3> quad = new()
                {
                    at + Rim(u, v, i, inner), at + Rim(u, v, i, outer),
                    at + Rim(u, v, i + 1, outer), at + Rim(u, v, i + 1, inner),
                };
                b.Polygon(quad, Solid.Planar(quad));
            }
        }

        private static (Vector3, Vector3) Square(Vector3 o)
        {
            // u is level and at right angles to o, and v is straight up. Circles built on these
            // face o only when o has no z part; a vertical o gives a zero u.
            return (Vector3.Cross(new Vector3(0f, 0f, 1f), o).normalized, new Vector3(0f, 0f, 1f));
        }

        private static Vector3 Rim(Vector3 u, Vector3 v, int i, float radius)
        {
            // Twelve steps of 30° each.
            float ang = i * 2f * Mathf.PI / Round;
            return (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * radius;
        }
    }
}
