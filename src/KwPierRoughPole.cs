using UnityEngine;

namespace Broadside
{
    ///
    /// Each pole is a four-point polyline drawn as tapered cylinders (`KwPierMesh.Round`). The anchors are the positions the plain build uses, only now the poles lean, crook and stand off them a little.
    ///
    public static class KwPierRoughPole
    {
        private const float ThinLeast = 0.8f;   // radius factor against the kind's post (0.8–1.3).
        private const float ThickMost = 1.3f;
        private const float LeanLeast = 1f;     // how far a pole leans (1–3.5°).
        private const float LeanMost = 3.5f;
        private const float LeanFarthest = 0.3f;// cap on how far its foot wanders (m).
        private const float Crook = 0.04f;      // max offset of the middle knuckles (m).
        private const float LashShare = 0.45f;  // share of poles that get rope lashings.
        private const float Overlap = 0.02f;    // sleeve the middle knuckles run into their neighbours.
        private const float Turn = 0.028f;      // height of one rope turn (m).

        /// <summary>
        /// Places one pole for `station` on `side` (-1 or 1). All random draws come before the
        /// early return, so skipping this pole leaves what later poles draw unchanged.
        /// </summary>
        public static void Piling(KwPierMesh mesh, KwPierSpec spec, KwPierKind kind, KwPierUv uv, System.Random random, int station, float side, Vector3 cap)
        {
            float radius = KwPierRough.Draw(random, ThinLeast, ThickMost);
            float across = KwPierRough.Draw(random, 0f, 0.03f);                 // inboard of the edge, by a different amount for each pole.
            float along = KwPierRough.Draw(random, -0.025f, 0.025f);
            float lean = KwPierRough.Draw(random, LeanLeast, LeanMost) * Mathf.Deg2Rad;
            float way = KwPierRough.Draw(random, 0f, Mathf.PI * 2f);
            Vector2 crook = new Vector2(KwPierRough.Draw(random, -Crook, Crook), KwPierRough.Draw(random, -Crook, Crook));
            bool lashed = random.NextDouble() < LashShare;

            // Depth below the deck top on this side: x serves side -1, y serves side 1.
            float depth = side < 0f ? spec.Depths[station].x : spec.Depths[station].y;
            // Half the kind's post times the 0.8–1.3 factor, e.g. a post of 0.3 gives 0.12 to
            // 0.195 m.
            float overall = kind.Post * 0.5f * radius;
            Vector3 top = new Vector3(side * (spec.Width * 0.5f - overall - Overlap - across), kind.CapFoot + Crook, 0f);
            // Clamped so the pole never sticks out past either end of the deck.
            top.z = Mathf.Clamp(KwPierShape.PostZ(spec, kind, station) + along, overall, spec.Length - overall);

            float above = top.y + depth;                            // from the head down to the ground.
            if (above < 0.09f)                                      // nothing worth a pile
            { return; }

            float end = station == 0 ? 1f : station == spec.Stations - 1 ? -1f : 0f;
            // `end` is 1 at station 0 and -1 at the last, steering the foot toward the middle. A
            // 2° lean over 3 m moves the foot about 0.105 m; over 10 m it would be 0.35 m, capped
            // at 0.3.
            Vector3 foot = top + Leaning(way, new Vector2(side, end), Mathf.Min(LeanFarthest, Mathf.Tan(lean) * above)) + Vector3.down * above;

            // Poles up to 1.2 m long stay straight.
            Pole(mesh, uv, top, foot, overall, above > 1.2f ? Inward(crook, end) : Vector2.zero);
            if (lashed && cap.z > 0.5f && above > 0.5f)
            {
                Lash(mesh, kind, uv, top, overall, cap);
            }
        }

        /// A horizontal push of `far` metres in direction `way`, turned outward across the deck and toward the dock's middle at the end stations.
        private static Vector3 Leaning(float way, Vector2 inward, float far)
        {
            float x = Mathf.Cos(way), z = Mathf.Sin(way);
            // x ends with the opposite sign to the side, so the foot moves in under the deck; z
            // takes the sign of `end` and keeps its drawn sign at middle stations, where `end` is
            // 0.
            if (x * inward.x > 0f)
            { x = -x; }
            if (z * inward.y < 0f)
            { z = -z; }
            return new Vector3(x, 0f, z) * far;
        }

        /// At the end stations the crook is turned toward the dock's middle; elsewhere it is kept as drawn.
        private static Vector2 Inward(Vector2 crook, float end)
        {
            return end == 0f ? crook : new Vector2(Mathf.Abs(crook.x), Mathf.Abs(crook.y)) * end;
        }

        /// One pole from head to foot as three overlapping cylinder segments, a little thicker toward the foot.
        private static void Pole(KwPierMesh mesh, KwPierUv uv, Vector3 top, Vector3 foot, float radius, Vector2 crook)
        {
            // The crook moves the middle knuckles along the dock only; head and foot stay put.
            Vector3 first = Vector3.Lerp(top, foot, 1f / 3f) + new Vector3(0f, 0f, crook.x);
            Vector3 second = Vector3.Lerp(top, foot, 2f / 3f) + new Vector3(0f, 0f, crook.y);
            Vector3[] knuckles = { top, first, second, foot };

            for (int i = 0; i < 3; i++)
            {
                Vector3 w = knuckles[i], b = knuckles[i + 1];
                Vector3 pull = (b - w).normalized;
                // The radius grows by 0.04 per segment (1→1.04, 1.04→1.08, 1.08→1.12 of `radius`),
                // so each segment starts as thick as the last one ended.
                float rw = radius * (1f + Crook * i), rb = radius * (1.04f + Crook * i);
                // Only inner ends run Overlap past their knuckle, which hides the seam at each
                // bend; head and foot stay exact.
                mesh.Round(i > 0 ? w - pull * Overlap : w, i < 2 ? b + pull * Overlap : b, rw, rb, uv.Pole, uv, i == 0, false);
            }
        }

        /// Three staggered turns of rope round the pole head, and two lines from there up to the cap. `cap.x` is the cap's centre along the dock, `cap.y` half its width.
        private static void Lash(KwPierMesh mesh, KwPierKind kind, KwPierUv uv, Vector3 top, float radius, Vector3 cap)
        {
            float at = kind.CapFoot - 0.03f;
            // 12 mm outside the pole surface, so the rope sits on the pole rather than inside it.
            float gap = radius + 0.012f;
            for (int i = 0; i < 3; i++)
            {
                KwPierRope.Tube(mesh, KwPierRope.Round(new Vector3(top.x, at - i * Turn, top.z), gap, i % 2 == 0 ? 0.012f : -0.012f, 9), true, uv);
            }
            float foot = kind.JoistFoot + 0.012f;
            // 0.084 is three turns of 0.028, one turn below the lowest ring at `at - 2 * Turn`.
            float drop = at - 0.08400001f;
            float pull = 0.012f;
            foreach (float sign in new[] { -0.03f, 0.03f })
            {
                float x = top.x + sign;
                // Each line runs under the cap at joist-foot height, reaching `pull` past both
                // faces, then down to the head, passing just outside the pole on either side.
                var points = new System.Collections.Generic.List<Vector3>
                {
                    new Vector3(x, foot, cap.x - cap.y - pull), new Vector3(x, foot, cap.x + cap.y + pull),
                    new Vector3(x, drop, top.z + gap), new Vector3(x, drop, top.z - gap)
                };
                KwPierRope.Tube(mesh, points, true, uv);
            }
        }
    }
}
