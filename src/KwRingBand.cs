/*
 * For an opening cut through a ringed tunnel, this builds the outline grown by the ring width, its
 * bounds, and two bands that fill the ring: one from the hole out to a depth line, and one from
 * there out to the ring's edge. An opening without a ringed tunnel gets the plain outline and no
 * bands.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Broadside
{
    public sealed class KwRingBand
    {
        private KwRingBand(List<Vector2> inner, List<Vector2> outer, Vector2 bend, Vector2 on)
        {
            Inner = inner;
            Outer = outer;
            Bend = bend;
            On = on;
        }

        public List<Vector2> Inner { get; }
        public List<Vector2> Outer { get; }
        public Vector2 Bend { get; }
        public Vector2 On { get; }

        public static (List<Vector2> edge, Rect bounds, List<KwRingBand> bands) Ring(KwOpening o)
        {
            // A plan is made once per opening instance and is kept only while that opening is
            // alive, so repeated calls reuse the same lists.
            var plan = Plans.GetValue(o, made => new Plan(made));
            return (plan.Edge, plan.Bounds, plan.Bands);
        }

        private sealed class Plan
        {
            public Plan(KwOpening o)
            {
                var tunnel = Ringed(o);
                Edge = tunnel != null ? o.Outline(tunnel.Ring) : o.Outline(0f);
                Bounds = KwOpeningShape.Bounds(Edge);
                Bands = Of(o);
            }

            public List<Vector2> Edge { get; }
            public Rect Bounds { get; }
            public List<KwRingBand> Bands { get; }
        }

        private static readonly ConditionalWeakTable<KwOpening, Plan> Plans = new ConditionalWeakTable<KwOpening, Plan>();

        private static List<KwRingBand> Of(KwOpening o)
        {
            var bands = new List<KwRingBand>();
            var tunnel = Ringed(o);
            if (tunnel == null) return bands;
            float frame = KwOpeningFrames.Width(o.Frame).Width;
            float depth = Mathf.Min(frame, tunnel.Ring / 2f);
            // The depth is the frame width, capped at half the ring. With frame 0.05 and ring 0.2,
            // depth is 0.05 and share is 0.75; with a ring of 0.06, depth drops to 0.03 and share
            // to 0.5.
            float share = 1f - depth / tunnel.Ring;
            var cut = o.Outline(0f);
            var wrap = KwOpeningFrames.Grown(o, frame);
            var on = Stepped(cut, cut, wrap);
            var through = Stepped(o.Outline(depth), cut, wrap);
            var ring = Stepped(o.Outline(tunnel.Ring), cut, wrap);
            // Bend falls from 1 at the hole to share at the depth line, then to 0 at the ring's
            // edge, so the two bands agree along the line they share.
            bands.Add(new KwRingBand(on, through, new Vector2(1f, share), new Vector2(1f, 1f)));
            bands.Add(new KwRingBand(through, ring, new Vector2(share, 0f), new Vector2(1f, 0f)));
            return bands;
        }

        private static KwOpeningTunnel Ringed(KwOpening o)
            => o.Surface is KwOpeningTunnel t && t.Ring > 0f && t.Strength > 0f ? t : null;

        private static List<Vector2> Stepped(List<Vector2> ring, List<Vector2> cut, List<Vector2> frame)
        {
            var line = new List<Vector2>();
            for (int i = 0; i < cut.Count; i++)
            {
                int j = (i + 1) % cut.Count;
                // Each ring is stepped by counts taken from the cut and frame corners rather than
                // from its own, so all three lines get the same point count and pair up one to
                // one. Each edge adds its start point but not its end point.
                int steps = KwFrameRing.Steps(cut[i], cut[j], frame[i], frame[j]);
                for (int s = 0; s < steps; s++)
                    line.Add(Vector2.Lerp(ring[i], ring[j], (float)s / steps));
            }
            return line;
        }
    }
}
