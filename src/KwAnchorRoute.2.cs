using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public static class KwAnchorRoute
    {
        public const float Width = 0.045f;     // the rode's own diameter
        public const float Clear = 0.05f;      // what a rode keeps from anything
        public const float Fleet = 1f;

        private static readonly float[] LeadOut = { 0.85f, 1.25f };
        private const float Step = 0.1f;           // the length of one tested step along a run
        private const float CoilEnd = 0.28f;       // how far along the drum either way a rode may leave it
        private const float LeadHigh = 0.14f;      // the lead's height above the deck

        // The top of a rode coiled on the drum, above the windlass.
        public static readonly Vector3 DrumTop = new Vector3(0f, 0f, KwAnchorShapes.Axle + KwAnchorShapes.Coiled);

        public static List<Vector3> Find(KwAnchorShip ship, Vector3 to, out string why)
        {
            // Targets at x of zero count as forward.
            float way = to.x >= 0 ? 1f : -1f;
            // A run that would slide along the drum by more than its own reach is not tried
            // straight first, only after both led paths fail.
            bool direct = Angle(to) <= 1f;
            why = null;
            if (direct)
            {
                List<Vector3> aft = Straight(ship, way, to, ref why);
                if (aft != null) return aft;
            }
            foreach (float out1 in LeadOut)
            {
                List<Vector3> down = Led(ship, way, to, out1);
                if (down != null) return down;
            }
            // For a direct target the straight try already failed, so it is not repeated; why
            // keeps the first blocker found.
            return direct ? null : Straight(ship, way, to, ref why);
        }

        private static List<Vector3> Straight(KwAnchorShip ship, float way, Vector3 to, ref string why)
        {
            // The preferred side is tried first, then the other; why records the first blocker
            // only.
            foreach (float side in new[] { way, -way })
            {
                List<Vector3> path = new List<Vector3> { Drum(side, to), to };
                string blocked = Blocked(ship, path);
                if (blocked == null) return path;
                if (why == null) why = blocked;
            }
            return null;
        }

        /// How far along the drum a rode to this point must run from where it leaves, against its reach
        /// out from the axle.
        public static float Angle(Vector3 to)
        {
            // The reach is never taken below one step, so a target at the axle does not divide by
            // zero.
            return Mathf.Abs(to.y - LeaveAt(to)) / Mathf.Max(Step, new Vector2(to.x, to.z - KwAnchorShapes.Axle).magnitude);
        }

        /// Where a rode toward this point leaves the drum on the given side: the tangent point from the
        /// target to the drum's circle.
        public static Vector3 Drum(float way, Vector3 toward)
        {
            float leaveAt = LeaveAt(toward);
            float d = Off(toward, leaveAt);
            Vector2 c = new Vector2(way * toward.x, toward.z - KwAnchorShapes.Axle);
            float dist = c.magnitude;
            // A target within the circle has no tangent of its own; the rode leaves straight up.
            float angle = dist <= d ? Mathf.PI / 2f : Mathf.Atan2(c.y, c.x) + Mathf.Acos(d / dist);
            return new Vector3(way * d * Mathf.Cos(angle), leaveAt, KwAnchorShapes.Axle + d * Mathf.Sin(angle));
        }

        /// The place along the drum where a rode toward this point leaves it. Within the coiled length it is
        /// the target's own; beyond it the rode leaves partway, never past the coils' end.
        public static float LeaveAt(Vector3 toward)
        {
            float above = Mathf.Abs(toward.y);
            if (above <= CoilEnd) return toward.y;
            // These fixed values feed the ratio below; at a ratio of 1 or more the rode leaves
            // from the middle of the drum.
            float flanks = 0.2135f, outer = 0.295f;
            float horizontal = new Vector2(toward.x, toward.z - KwAnchorShapes.Axle).magnitude;
            float atFlank = Mathf.Sqrt(Mathf.Max(0f, horizontal * horizontal - flanks * flanks));
            float ratio = Mathf.Sqrt(outer * outer - flanks * flanks) / Mathf.Max(atFlank, 0.001f);
            // Where the ratio is under 1 the leave point blends between the coils' end and the
            // target's place along the drum, then is clamped to the coiled length.
            float leaveAt = ratio >= 1f ? 0f : (CoilEnd - above * ratio) / (1f - ratio);
            return Mathf.Sign(toward.y) * Mathf.Clamp(leaveAt, 0f, CoilEnd);
        }

        /// The rode's distance from the axle where it leaves: the coils' surface at the larger of its own
        /// place and the target's, plus half the rode, drawn in a little for runs that stay close to the drum's plane.
        private static float Off(Vector3 toward, float y)
        {
            float swing = Mathf.Max(KwAnchorCoil.Surface(y), KwAnchorCoil.Surface(Mathf.Clamp(toward.y, -CoilEnd, CoilEnd)));
            // Draw-in is full for runs square to the drum and fades to none once Angle reaches
            // 0.05.
            float surface = Mathf.Clamp01(1f - 20f * Angle(toward));
            return swing + Width / 2f - 0.014f * surface;
        }

        /// A point along a run, bowed down below the chord by the run's sag.
        public static Vector3 Sagged(Vector3 a, Vector3 b, float t)
        {
            // The sag is a parabola, zero at both ends and largest at the middle; a run of 2 sags
            // 0.05 at its midpoint.
            return Vector3.Lerp(a, b, t) - new Vector3(0f, 0f, 4f * Sag(a, b) * t * (1f - t));
        }

        public static float Sag(Vector3 a, Vector3 b)
            => Mathf.Min(0.025f * (b - a).magnitude, Step);

        /// What a run first meets, or null if it is clear. `fromDrum` skips the
        /// first point, where the rode leaves the drum.
        public static string Run(KwAnchorShip ship, Vector3 a, Vector3 b, bool outboard, bool fromDrum)
        {
            // Steps are at most 0.1 long; a run of 0.35 is tested at 5 points, ends included.
            int steps = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / Step));
            // What could touch the run is gathered once, with room for its sag.
            List<KwAnchorSolid> near = ship.Near(a, b, Clear + Sag(a, b));
            // Only the first leg of a path starts at the drum, so only that leg skips its first
            // point.
            for (int i = fromDrum ? 1 : 0; i <= steps; i++)
            {
                string blocked = KwAnchorShip.Blocker(Sagged(a, b, (float)i / steps), Clear, outboard, near);
                if (blocked != null) return blocked;
            }
            return null;
        }

        private static string Blocked(KwAnchorShip ship, List<Vector3> points)
        {
            for (int i = 0; i + 1 < points.Count; i++)
            {
                string blocked = Run(ship, points[i], points[i + 1], false, i == 0);
                if (blocked != null) return blocked;
            }
            return null;
        }

        /// A path led from the drum to a point held above the deck, then on to the target.
        /// `out1` is how far out from the windlass that lead point lies.
        private static List<Vector3> Led(KwAnchorShip ship, float way, Vector3 to, float out1)
        {
            // The lead point sits at the target's place along the drum, held within the coils.
            float lift = Mathf.Clamp(to.y, -CoilEnd, CoilEnd);
            // Only a deck whose top lies within 0.3 of the windlass's base height is used; without
            // one this lead is not tried.
            float? deck = ship.DeckTop(way * out1, lift, 0f, 0.3f);
            if (!deck.HasValue) return null;
            Vector3 lead = new Vector3(way * out1, lift, deck.Value + LeadHigh);
            List<Vector3> path = new List<Vector3> { Drum(way, lead), lead, to };
            return Blocked(ship, path) == null ? path : null;
        }

        public static float Length(List<Vector3> points)
        {
            float sum = 0;
            for (int i = 0; i + 1 < points.Count; i++) sum += (points[i + 1] - points[i]).magnitude;
            return sum;
        }
    }
}
