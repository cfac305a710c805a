using System.Collections.Generic;
using System;
using UnityEngine;

namespace Broadside
{
    // Geometry for the cabin build: the hull's half-section at any x, the cuts of the
    // cabin's ring, its roof edge, and how much room the hull leaves inside.
    public static class KwCabinOutline
    {
        public const float Sink = 0.05f;
        public const float MinLength = 0.5f; // the least length a cabin keeps
        public const float MinWide = 0.30f; // the least width inside a cabin

        // The hull's half-section at x, between the stations either side of it.
        public static Vector2[] HullAt(KwCabinSpec spec, float x)
        {
            List<Station> sts = spec.Stations;
            int next = sts.FindIndex(s => s.X >= x);
            if (next <= 0)
            {
                // Past the last station the last section is used; before the first, the first.
                return sts[next < 0 ? sts.Count - 1 : 0].Half;
            }
            Station lo = sts[next - 1], hi = sts[next];
            float span = hi.X - lo.X;
            // Stations at the same x, or with different point counts, cannot be blended, so the
            // nearer one is taken.
            return span < 0.0001f || lo.Half.Length != hi.Half.Length
                ? (x - lo.X < hi.X - x ? lo.Half : hi.Half)
                : KwJoints.Blend(lo.Half, hi.Half, (x - lo.X) / span);
        }
        // The same section carried straight up to the cabin's top.
        public static Station Up(KwCabinSpec spec, float x)
        {
            return Extend(new Station(x, HullAt(spec, x)), spec.Top);
        }
        public static Station Extend(Station s, float top)
        {
            Vector2 tip = s.Half[s.Half.Length - 1];
            // A hull already reaching the top is left as it is.
            if (top <= tip.y + 0.001f)
            {
                return s;
            }
            Vector2[] up = new Vector2[s.Half.Length + 1];
            s.Half.CopyTo(up, 0);
            up[up.Length - 1] = new Vector2(tip.x, top);
            return new Station(s.X, up);
        }

        public static bool Closed(KwCabinSpec spec, KwCabinEnd end)
        {
            // An end is closed only at a hull end with no inset and both sides at the hull.
            return end.Hull != 0 && end.Inset < 0.001f && spec.Left.AtHull && spec.Right.AtHull;
        }

        public static float Reach(KwCabinSpec spec, KwCabinSide side, float x, float z)
        {
            return Reach(spec, side, Up(spec, x).Half, z);
        }
        private static float Reach(KwCabinSpec spec, KwCabinSide side, Vector2[] half, float z)
        {
            return side.AtHull
                ? KwShapes.InsideWidth(half, z)
                : KwShapes.InsideWidth(half, spec.Ref) - side.Total;
        }

        // The width inside at x: the narrower of just above the floor and at the top.
        public static float Across(KwCabinSpec spec, float x)
        {
            Vector2[] half = Up(spec, x).Half;
            // Width is checked 5 cm above the floor and at the top, and the narrower is kept.
            return Mathf.Min(Reach(spec, spec.Left, half, spec.Floor + Sink) + Reach(spec, spec.Right, half, spec.Floor + Sink),
                Reach(spec, spec.Left, half, spec.Top) + Reach(spec, spec.Right, half, spec.Top));
        }

        // The x's a ring is cut at: the ends and every station inside them.
        public static List<float> Xs(KwCabinSpec spec)
        {
            List<float> xs = new List<float>() { spec.X0 };
            foreach (Station st in spec.Stations)
            {
                // Stations within 1 cm of an end are left out, so no cut repeats an end.
                if (st.X > spec.X0 + 0.01f && st.X < spec.X1 - 0.01f)
                {
                    xs.Add(st.X);
                }
            }
            xs.Add(spec.X1);
            return xs;
        }

        // The hull's section at every cut of the ring.
        public static List<Station> Inside(KwCabinSpec spec)
        {
            return Xs(spec).ConvertAll(x => new Station(x, HullAt(spec, x)));
        }

        // The roof's edge at each cut, both sides; no roof while the fit failed (Unbuilt).
        public static List<(float Ext, float East, float West)> Roof(KwCabinSpec spec)
        {
            return spec.Unbuilt != null ? new List<(float, float, float)>()
                : spec.Left.AtHull && spec.Right.AtHull
                ? KwShapes.DeckEdge(Inside(spec).ConvertAll(s => Extend(s, spec.Top)), x => spec.Top, KwShapes.InsideWidth)
                    .ConvertAll(e => (e.x, e.y, e.y))
                : Xs(spec).ConvertAll(x => (x, Reach(spec, spec.Left, x, spec.Top), Reach(spec, spec.Right, x, spec.Top)));
        }

        // How far the cabin's top rises above the hull's sheer, never counting below
        // the floor; nothing unless a side stands at the hull.
        public static float Raise(KwCabinSpec spec)
        {
            float raise = 0f;
            if (spec.Left.AtHull || spec.Right.AtHull)
            {
                foreach (Station st in Inside(spec))
                {
                    // The raise is measured from the higher of the sheer and the floor, so it is
                    // never more than top minus floor.
                    raise = Mathf.Max(raise, spec.Top - Mathf.Max(st.Half[st.Half.Length - 1].y, spec.Floor));
                }
            }
            return raise;
        }

        // The highest the hull's sheer reaches across the cabin.
        public static float Sheer(KwCabinSpec spec)
        {
            // With no cuts the result stays float.MinValue.
            float sheer = float.MinValue;
            foreach (Station st in Inside(spec))
            {
                sheer = Mathf.Max(sheer, st.Half[st.Half.Length - 1].y);
            }
            return sheer;
        }

        // Why the cabin is not being built, or null when it fits.
        public static string Refused(KwCabinSpec spec)
        {
            return spec.Unbuilt;
        }
    }
}
