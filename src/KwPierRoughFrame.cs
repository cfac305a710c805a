/*
 * Builds the frame under and beside the rough deck: joists along the length, a bearer and two
 * pilings at each station, then curbs on both sides. The joists and bearers draw from the random
 * stream shared with the deck boards, so the order of calls and the count of draws fix the shape
 * for a given seed. The pilings receive the vector that Cap returns. The curbs seed their own
 * generators, so they stay the same whatever was drawn before.
 */
using System;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// What holds the rough deck and what edges it: the joists, the bearers with
    /// their pilings, and the curbs. KwPierRough.Build calls Build.
    /// </summary>
    public static class KwPierRoughFrame
    {
        private const float JoistSpacing = 0.9f;
        private const float JoistShift = 0.03f;
        private const float JoistStep = 0.006f;
        private const float CapOverLeast = 0.02f, CapOverMost = 0.18f;
        private const float CapSkew = 0.015f;
        private const float CurbLeast = 0.6f, CurbMost = 2.4f, CurbGapShare = 0.65f;
        private const float CurbShortest = 0.1f;

        public static void Build(KwPierMesh mesh, KwPierSpec spec, KwPierKind kind, KwPierUv uv, System.Random random, KwPierGaps gaps)
        {
            Joists(mesh, spec, kind, uv, random);
            for (int i = 0; i < spec.Stations; i++)
            {
                var cap = Cap(mesh, spec, kind, uv, random, gaps, i);
                KwPierRoughPole.Piling(mesh, spec, kind, uv, random, i, -1f, cap);
                KwPierRoughPole.Piling(mesh, spec, kind, uv, random, i, 1f, cap);
            }
            Curbs(mesh, spec, uv, gaps);
        }

        /// <summary>
        /// Joists run the length of the deck under the boards, spread across its
        /// width, each in pieces of 2.5 to 4 m with small steps in their tops.
        /// </summary>
        private static void Joists(KwPierMesh mesh, KwPierSpec spec, KwPierKind kind, KwPierUv uv, System.Random random)
        {
            // Roughly one joist per 0.9 m across, with at least two; a 3 m deck gives round(3.33)
            // + 1 = 4.
            int count = Mathf.Max(2, Mathf.RoundToInt(spec.Width / JoistSpacing) + 1);
            float inside = spec.Width * 0.5f - CurbShortest;
            for (int i = 0; i < count; i++)
            {
                // The joists are spread evenly between the two insides, 0.1 m in from each edge,
                // then shifted by up to 3 cm and clamped back inside.
                float x = Mathf.Lerp(-inside, inside, i / (count - 1f)) + KwPierRough.Draw(random, -JoistShift, JoistShift);
                float width = KwPierRough.Draw(random, 0.08f, 0.12f);
                x = Mathf.Clamp(x, -inside, inside);
                // Each piece adds at least 2.5 m or reaches the deck's length, so the loop always
                // ends; the last piece is cut short at the end.
                for (float from = 0f; from < spec.Length - 0.01f;)
                {
                    float to = Mathf.Min(spec.Length, from + KwPierRough.Draw(random, 2.5f, 4f));
                    float top = KwPierRough.Draw(random, -JoistStep, JoistStep);
                    // Each joist runs from the joist foot up to the underside of the boards, which
                    // is raised or lowered by the small step.
                    mesh.Box(new Vector3(x - width * 0.5f, kind.JoistFoot, from), new Vector3(x + width * 0.5f, -kind.Thick + top, to), 2, uv, uv.Timber(to - from));
                    from = to;
                }
            }
        }

        /// <summary>
        /// One bearer across the deck at a station, overhanging the sides except
        /// beside an opening. Returns where along the deck it lies, half its depth,
        /// and 1 when it was built or 0 when the joined first station has none.
        /// </summary>
        private static Vector3 Cap(KwPierMesh mesh, KwPierSpec spec, KwPierKind kind, KwPierUv uv, System.Random random, KwPierGaps gaps, int station)
        {
            float depth = KwPierRough.Draw(random, 0.14f, CapOverMost), setback = KwPierRough.Draw(random, -CapOverLeast, CapOverLeast), skew = KwPierRough.Draw(random, -CapSkew, CapSkew);
            float outLeast = KwPierRough.Draw(random, CapOverLeast, CapOverMost), outMost = KwPierRough.Draw(random, CapOverLeast, CapOverMost);
            // Clamping keeps the whole bearer on the deck, even at a station at either end.
            float z = Mathf.Clamp(spec.StationZ(station) + setback, depth * 0.5f, spec.Length - depth * 0.5f);
            float half = spec.Width * 0.5f;
            // Every value is drawn before this return, so skipping the joined first bearer leaves
            // the stream of later draws unchanged.
            if (spec.Joined && station == 0) return new Vector3(z, depth * 0.5f, 0f);

            // Each end overhangs by its own drawn amount, or by nothing where an opening lies
            // within the bearer's reach on that side.
            float ledgeL = -half - (KwPierRough.Flush(gaps, KwPierGaps.Left, z - depth, z + depth) ? 0f : outLeast), ledgeR = half + (KwPierRough.Flush(gaps, KwPierGaps.Right, z - depth, z + depth) ? 0f : outMost);

            var corners = new Vector3[8];
            for (int corner = 0; corner < 4; corner++)
            {
                bool right = corner == 2 || corner == 3, aft = corner == 1 || corner == 2;
                float side = right ? ledgeR : ledgeL;
                // The skew moves each end along the deck in proportion to its side: with a ledge
                // at 1.6 m and a skew of 0.01, that end sits 0.016 m further along.
                float along = z + (aft ? depth : -depth) * 0.5f + side * skew;
                // The bearer spans from the cap foot up to the joist foot, so it sits just under
                // the joists.
                corners[corner] = new Vector3(side, kind.CapFoot, along);
                corners[corner + 4] = new Vector3(side, kind.JoistFoot, along);
            }
            KwPierBlock.Make(mesh, corners, uv, uv.Timber(ledgeR - ledgeL), 0f);
            return new Vector3(z, depth * 0.5f, 1f);
        }

        // Curbs along both sides, in pieces with an occasional gap between them,
        // laid only within the side's runs; each side draws from its own seed.
        private static void Curbs(KwPierMesh mesh, KwPierSpec spec, KwPierUv uv, KwPierGaps gaps)
        {
            foreach (int side in new[] { 0, 1 })
            {
                // The seed differs for each side, so the two curbs break at different places.
                var random = new System.Random(spec.Seed * 31 + side * 977 + 7);
                var runs = gaps.Runs(side, spec.Length);
                for (float from = 0f; from < spec.Length - 0.01f;)
                {
                    float piece = KwPierRough.Draw(random, CurbLeast, CurbMost);
                    // Most pieces butt together; about one in three leaves a gap of 2 to 12 cm.
                    float apart = random.NextDouble() < CurbGapShare ? 0f : KwPierRough.Draw(random, CapOverLeast, 0.12f);
                    // Size holds the curb's width, height, inset from the edge and vertical
                    // offset; it is drawn even when no run overlaps, keeping the side's stream
                    // fixed.
                    Vector4 size = new Vector4(KwPierRough.Draw(random, 0.09f, 0.13f), KwPierRough.Draw(random, 0.08f, 0.12f), KwPierRough.Draw(random, 0f, JoistShift), KwPierRough.Draw(random, -0.008f, 0.008f));
                    float skew = KwPierRough.Draw(random, -0.01f, 0.01f);
                    float to = Mathf.Min(spec.Length, from + piece);
                    // Each piece is clipped to every run; where a run misses the piece the clipped
                    // span is negative and Curb drops it.
                    foreach (var run in runs) Curb(mesh, spec, uv, side == 0 ? -1f : 1f, new Vector2(Mathf.Max(from, run.x), Mathf.Min(to, run.y)), size, skew);
                    from = to + apart;
                }
            }
        }

        private static void Curb(KwPierMesh mesh, KwPierSpec spec, KwPierUv uv, float side, Vector2 span, Vector4 size, float skew)
        {
            // Drops clipped remnants and empty overlaps under 0.1 m long.
            if (span.y - span.x < CurbShortest) return;
            // The curb's centre line, set so its outer face stands back from the deck edge by the
            // drawn inset.
            float outer = side * (spec.Width * 0.5f - size.x * 0.5f - size.z), mid = (span.x + span.y) * 0.5f;
            var corners = new Vector3[8];
            for (int corner = 0; corner < 4; corner++)
            {
                bool aft = corner == 2 || corner == 3, right = corner == 1 || corner == 2;
                float along = aft ? span.y : span.x;
                // The skew slides the curb sideways along its length about its middle, so it runs
                // slightly askew to the edge.
                float x = outer + (right ? 0.5f : -0.5f) * size.x + (along - mid) * skew;
                corners[corner] = new Vector3(x, size.w - 0.01f, along);
                corners[corner + 4] = new Vector3(x, size.w + size.y, along);
            }
            KwPierBlock.Make(mesh, corners, uv, uv.Timber(span.y - span.x), 0f);
        }
    }
}
