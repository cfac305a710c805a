using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    // How the anchor line runs from the windlass drum to a point on the ship.
    //
    // It either leaves the drum straight for the target, or is led first to
    // a lead point 0.85 m or 1.25 m out to the side, just above a deck, and
    // on from there. A steep straight run is tried last.
    public static class KwAnchorRoute
    {
        /// <summary>Thickness of the line.</summary>
        public const float Width = 0.045f;
        /// <summary>Clearance the line keeps from anything it passes.</summary>
        public const float Clear = 0.05f;
        /// <summary>Lines the windlass carries.</summary>
        public const float Fleet = 1f;

        /// <summary>
        /// Samples along a run are at most this far apart, and a run's sag is capped here.
        /// </summary>
        private const float Step = 0.1f;
        /// <summary>
        /// The coil reaches this far either way along the drum.
        /// </summary>
        private const float CoilEnd = 0.28f;
        /// <summary>
        /// A lead point sits this far above the deck found beneath it.
        /// </summary>
        private const float LeadHigh = 0.14f;

        public static readonly Vector3 DrumTop = new Vector3(0f, 0f, 0.71099997f);

        private static readonly float[] LeadOut = { 0.85f, 1.25f };

        /// <summary>The runs to a bitt, fair to foul. Null if there is none.</summary>
        public static List<Vector3> Find(
            KwAnchorShip ship, Vector3 to, out string why)
        {
            // A target at x = 0 counts as the positive side.
            float way = to.x >= 0f ? 1f : -1f;
            // Level means rise is no more than run. Only then is the straight run tried first.
            bool level = Angle(to) <= 1f;
            why = null;

            if (level)
            {
                var clean = Straight(ship, way, to, ref why);

                if (clean != null) return clean;
            }

            foreach (float out1 in LeadOut)
            {
                var lead = Led(ship, way, to, out1);

                if (lead != null) return lead;
            }

            // A level straight run has already failed here. The reason is only ever set by
            // straight runs.
            return level ? null : Straight(ship, way, to, ref why);
        }

        /// <summary>Straight from the drum, first on the target's side and then
        /// on the other.</summary>
        static List<Vector3> Straight(
            KwAnchorShip ship, float way, Vector3 to, ref string why)
        {
            // The first blocker found is the one reported.
            foreach (float side in new[] { way, -way })
            {
                var path = new List<Vector3> { Drum(side, to), to };
                var wrong = Blocked(ship, path);

                if (wrong == null) return path;
                if (why == null) why = wrong;
            }

            return null;
        }

        /// <summary>How steeply the line runs along the drum, as rise over run.</summary>
        public static float Angle(Vector3 to)
        {
            // Run is floored at Step so that a target near the axle cannot divide by zero.
            return Mathf.Abs(to.y - LeaveAt(to)) / Mathf.Max(
                Step, new Vector2(to.x, to.z - KwAnchorShapes.Axle).magnitude);
        }

        /// <summary>Where the line leaves the drum for <paramref name="toward"/>:
        /// tangent to the circle of the coil.</summary>
        public static Vector3 Drum(float way, Vector3 toward)
        {
            float leave = LeaveAt(toward);
            // Drum works out the +x case and mirrors it by way. Straight passes -way to leave from
            // the other side.
            float Rc = Off(toward, leave);
            var vec = new Vector2(way * toward.x, toward.z - KwAnchorShapes.Axle);
            float D = vec.magnitude;
            // A target inside the coil gets the top of the drum. Otherwise lean is the upper
            // tangent point, toward.
            float lean = D <= Rc
                ? Mathf.PI / 2f
                : Mathf.Atan2(vec.y, vec.x) + Mathf.Acos(Rc / D);

            return new Vector3(
                way * Rc * Mathf.Cos(lean), leave,
                KwAnchorShapes.Axle + Rc * Mathf.Sin(lean));
        }

        /// <summary>The height along the drum where the line leaves for
        /// <paramref name="toward"/>. Within the coil's length it is the target's
        /// own height; beyond it, the line leaves nearer the end of the coil the
        /// further off the target lies.</summary>
        public static float LeaveAt(Vector3 toward)
        {
            float want = toward.y;
            float aim = Mathf.Abs(want);

            // Within the coil's reach, the line leaves at the target's own height.
            if (aim <= CoilEnd) return want;

            const float Rd = 0.2135f;
            const float Rs = 0.29500002f;

            var vec = new Vector2(toward.x, toward.z - KwAnchorShapes.Axle);
            float D = vec.magnitude;
            float tangent = Mathf.Sqrt(Mathf.Max(0f, D * D - Rd * Rd));
            // For example, with k = 0.5 and aim = 0.4, leave is (0.28 − 0.2) / 0.5 = 0.16. When k
            // ≥ 1 the target lies close, and the line leaves at the middle.
            float k = Mathf.Sqrt(Rs * Rs - Rd * Rd) / Mathf.Max(tangent, 0.001f);
            float leave = k >= 1f
                ? 0f
                : (CoilEnd - aim * k) / (1f - k);

            return Mathf.Sign(want) * Mathf.Clamp(leave, 0f, CoilEnd);
        }

        /// <summary>The radius the line leaves the drum at: the fuller coil of the
        /// two heights, plus a margin that narrows as the line levels out.</summary>
        static float Off(Vector3 toward, float y)
        {
            float surface = Mathf.Max(KwAnchorCoil.Surface(y),
                KwAnchorCoil.Surface(Mathf.Clamp(toward.y, -CoilEnd, CoilEnd)));
            // level is 1 for a level line and falls to 0 at Angle 0.05. That gives a margin of
            // 0.0085 when level and 0.0225 when steep.
            float level = Mathf.Clamp01(1f - 20f * Angle(toward));

            return surface + 0.0225f - 0.014f * level;
        }

        public static Vector3 Sagged(Vector3 a, Vector3 b, float t)
        {
            // The line drops along a parabola, by exactly Sag at t = 0.5.
            return Vector3.Lerp(a, b, t) - new Vector3(0f, 0f, 4f * Sag(a, b) * t * (1f - t));
        }

        public static float Sag(Vector3 a, Vector3 b)
        {
            // Sag is 2.5% of the length, capped at Step: 2 m gives 0.05, and 4 m or more gives
            // 0.1.
            return Mathf.Min(0.025f * (b - a).magnitude, Step);
        }

        /// <summary>Walks the sagging line from <paramref name="a"/> to
        /// <paramref name="b"/> and names the first thing it catches. A run from
        /// the drum skips its first point, which lies on the drum.</summary>
        public static string Run(
            KwAnchorShip ship, Vector3 a, Vector3 b, bool outboard, bool fromDrum)
        {
            // For example, a 0.35 m run gives four steps. Both ends are sampled.
            int steps = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / Step));
            // Reach is widened by the sag so that points below the chord still see their
            // candidates. Near also returns the windlass's own fixtures.
            var among = ship.Near(a, b, Clear + Sag(a, b));

            for (int i = fromDrum ? 1 : 0; i <= steps; i++)
            {
                string what = KwAnchorShip.Blocker(
                    Sagged(a, b, i / (float)steps), Clear, outboard, among);

                if (what != null) return what;
            }

            return null;
        }

        /// <summary>The runs between a path's points, by the one walker.</summary>
        static string Blocked(KwAnchorShip ship, List<Vector3> points)
        {
            for (int i = 0; i + 1 < points.Count; i++)
            {
                // Runs are never treated as outboard. Only the first run starts on the drum.
                string what = Run(ship, points[i], points[i + 1], false, i == 0);

                if (what != null) return what;
            }

            return null;
        }

        static List<Vector3> Led(KwAnchorShip ship, float way, Vector3 to, float out1)
        {
            // The lead point stays within the coil's reach along the drum.
            float zl = Mathf.Clamp(to.y, -CoilEnd, CoilEnd);
            // Only a roof or deck top within 0.30 of the windlass's base height qualifies.
            var up = ship.DeckTop(way * out1, zl, 0f, 0.30f);

            if (up == null) return null;

            var lead = new Vector3(way * out1, zl, up.Value + LeadHigh);
            var path = new List<Vector3>
            {
                Drum(way, lead),
                lead,
                to
            };

            return Blocked(ship, path) == null ? path : null;
        }

        public static float Length(List<Vector3> points)
        {
            float total = 0f;

            // Zero for an empty or single-point path.
            for (int i = 0; i + 1 < points.Count; i++)
                total += (points[i + 1] - points[i]).magnitude;

            return total;
        }
    }
}
