/*
 * Finds the girth point under a plan spot of a hull piece by fanning the piece into triangles from
 * its centre to each pair of neighbouring corners, wrapping round. The constructor stores each
 * corner as a Mix and averages them into the centre. At picks the triangle holding the spot and
 * blends its three Mixes by barycentric weight, and Lift sets the blend back on the skin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>A hull piece fanned from its centre to its corners, asked for the girth point under any spot of its plan.</summary>
    public sealed class KwPieceFan
    {
        private const float OnEdge = 1e-5f;
        private readonly List<KwGirthPoint> corners;
        private readonly List<Mix> faces = new List<Mix>();
        private readonly Mix centre;
        private readonly int strake;

        public KwPieceFan(List<KwGirthPoint> corners, int k)
        {
            this.corners = corners;
            this.strake = k;
            Mix mean = default;
            foreach (var p in corners)
            {
                // Each corner keeps one point out past the skin by the strake's proud amount and
                // one 0.08 inside it, so that Lift can recover the outward direction from their
                // difference.
                var m = new Mix(p.At + p.Out * KwStrakes.Proud(p, k), p.At - p.Out * 0.08f, p);
                faces.Add(m);
                mean = mean.Plus(m.Times(1f / corners.Count));
            }
            centre = mean;
        }

        public KwGirthPoint Corner(int i) => corners[i];

        public KwGirthPoint At(Vector2 p)
        {
            float best = float.MinValue;
            int edge = 0;
            float f = 0f, g = 0f;
            for (int k = 0; k < corners.Count; k++)
            {
                var a = Flat(corners[k].At);
                var b = Flat(corners[(k + 1) % corners.Count].At);
                var c = Flat(centre.At);
                // This works in the x,z plan. di and dj are the barycentric weights of corners k
                // and k+1 in their triangle with the centre, and the centre takes 1 - di - dj. A
                // triangle with no area is skipped.
                float d = Cross(a - c, b - c);
                if (Mathf.Abs(d) < 1e-12f) continue;
                float di = Cross(p - c, b - c) / d;
                float dj = Cross(a - c, p - c) / d;
                // The smallest of the three weights is non-negative only when the spot lies inside
                // the triangle. Keeping the triangle where it is largest also picks the nearest
                // triangle for a spot just outside the fan. If every triangle is skipped, edge
                // stays 0 with zero weights and the centre is returned.
                float side = Mathf.Min(1f - di - dj, Mathf.Min(di, dj));
                if (side > best) { best = side; edge = k; f = di; g = dj; }
            }
            var u = faces[edge];
            var v = faces[(edge + 1) % corners.Count];
            // On the outer edge the centre's weight is dropped and the corner weights are
            // renormalised, so the point rests on those two corners alone. For f = 0.3 and g =
            // 0.7, this lerps 0.7 of the way from corner k to corner k+1.
            if (Mathf.Abs(1f - f - g) < OnEdge && f + g > 1e-6f)
                return Lift(u.Toward(v, g / (f + g)));
            return Lift(centre.Times(1f - f - g).Plus(u.Times(f)).Plus(v.Times(g)));
        }

        /// <summary>A girth point on the outside of the skin, its outward direction scaled from the mixed inside to outside.</summary>
        private KwGirthPoint Lift(Mix m)
        {
            float proud = KwStrakes.Proud(new KwGirthPoint(Vector3.zero, Vector3.up, m.Girth, m.Along, m.Sheer, m.Keel), strake);
            // Outside minus Inside was built as Out times (proud + 0.08). Where the proud
            // recomputed here matches the one used at construction, this gives Out back and the
            // returned point lands on At.
            var way = (m.Outside - m.Inside) / (proud + 0.08f);
            return new KwGirthPoint(m.Outside - way * proud, way, m.Girth, m.Along, m.Sheer, m.Keel);
        }

        private static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.z);

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        private readonly struct Mix
        {
            public Mix(Vector3 outside, Vector3 inside, KwGirthPoint p) : this(outside, inside, p.At, p.Girth, p.Along, p.Sheer, p.Keel)
            { }
            private Mix(Vector3 outside, Vector3 inside, Vector3 at, float girth, float along, float sheer, float keel)
            {
                Outside = outside; Inside = inside; At = at; Girth = girth; Along = along; Sheer = sheer; Keel = keel;
            }
            public Vector3 Outside { get; }
            public Vector3 Inside { get; }
            public Vector3 At { get; }
            public float Girth { get; }
            public float Along { get; }
            public float Sheer { get; }
            public float Keel { get; }
            public Mix Times(float f) => new Mix(Outside * f, Inside * f, At * f, Girth * f, Along * f, Sheer * f, Keel * f);
            public Mix Plus(Mix m) => new Mix(Outside + m.Outside, Inside + m.Inside, At + m.At, Girth + m.Girth, Along + m.Along, Sheer + m.Sheer, Keel + m.Keel);
            public Mix Toward(Mix m, float f) => new Mix(Vector3.LerpUnclamped(Outside, m.Outside, f), Vector3.LerpUnclamped(Inside, m.Inside, f), Vector3.LerpUnclamped(At, m.At, f), Girth + (m.Girth - Girth) * f, Along + (m.Along - Along) * f, Sheer + (m.Sheer - Sheer) * f, Keel + (m.Keel - Keel) * f);
        }
    }
}
