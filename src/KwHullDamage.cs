/*
 * Turns hits on a hull into holes, kept in a shared list capped at Most, and per-part wear that
 * builds until it crosses a threshold and opens a hole. Both entry points find the struck part
 * through map, widen a hole on that part within Reach instead of adding one, and once the cap is
 * hit widen the hole closest to the hit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
    public static class KwHullDamage {
        public const int Most = 32;
        public const float Smallest = 0.12f;
        public const float FirstWidest = 0.35f;
        public const float Widest = 0.45f;
        const float Reach = 0.4f;
        const float WidenPer = 0.04f;
        const float FirstPer = 0.08f;

        /// <summary>
        /// The threshold is at least 25, and 6% of health above about 417 health; for example, 1000
        /// health gives 60.
        /// </summary>
        public static float Threshold(float health) { return Mathf.Max(25, health * 0.06f); }

        public static bool Take(KwHullPartMap map, List<KwHullHole> holes, Dictionary<int, float> wear, Vector3 local, Vector3 way, float damage, float health, bool face = false) {
            int part; Vector3 place, normal;
            // When map finds no part, nothing changes and false is returned.
            if (!(face ? map.Struck(local, way, out part, out place, out normal) : map.Nearest(local, way, out part, out place, out normal))) return false;
            var threshold = Threshold(health);
            var into = Near(holes, part, place);
            if (into >= 0) return Widen(holes, into, damage / threshold);
            float before;
            var wore = (wear.TryGetValue(part, out before) ? before : 0) + damage;
            // Below the threshold, damage only adds to wear. Once wear reaches it, wear resets and
            // the overshoot sizes the hole: threshold 60 and wear 90 give 0.12 + 0.08 × 0.5 =
            // 0.16, clamped to 0.12–0.35.
            if (wore < threshold) { wear[part] = wore; return true; }
            wear.Remove(part);
            if (holes.Count >= Most) return Widen(holes, Nearest(holes, place), wore / threshold);
            holes.Add(new KwHullHole(part, place, normal, Mathf.Clamp(Smallest + FirstPer * (wore / threshold - 1), Smallest, FirstWidest)));
            return true;
        }

        public static bool Pierce(KwHullPartMap map, List<KwHullHole> holes, Dictionary<int, float> wear, Vector3 local, Vector3 way, float radius) {
            int part; Vector3 place, normal;
            if (!map.Struck(local, way, out part, out place, out normal)) return false;
            var into = Near(holes, part, place);
            // An existing hole grows to at least radius and at least 0.04 wider, capped at Widest;
            // the part's wear is cleared either way.
            if (into >= 0) holes[into] = holes[into].Grown(Mathf.Min(Widest, Mathf.Max(radius, holes[into].Radius + WidenPer)));
            else if (holes.Count >= Most) Widen(holes, Nearest(holes, place), 1);
            else holes.Add(new KwHullHole(part, place, normal, Mathf.Clamp(radius, Smallest, Widest)));
            wear.Remove(part);
            return true;
        }

        // The radius of the hole a shot of this damage punches: from
        // Smallest at 60 damage up to FirstWidest at 460, a third more where
        // the shot exits, never past Widest.
        public static float Through(float damage, bool exit) {
            var hole = Mathf.Lerp(Smallest, FirstWidest, Mathf.Clamp01((damage - 60) / 400));
            return Mathf.Min(Widest, exit ? hole * 1.33f : hole);
        }

        static int Near(List<KwHullHole> holes, int part, Vector3 place) {
            var best = -1; var dist = Reach;
            for (var i = 0; i < holes.Count; i++) {
                // Distance is measured to the hole's edge, so a hit inside a hole scores negative
                // and wins.
                var d = Vector3.Distance(holes[i].Place, place) - holes[i].Radius;
                if (holes[i].Part == part && d < dist) { dist = d; best = i; }
            }
            return best;
        }

        static int Nearest(List<KwHullHole> holes, Vector3 place) {
            // Only called once holes has reached Most, so the list is never empty here.
            var best = 0;
            for (var i = 1; i < holes.Count; i++)
                if ((holes[i].Place - place).sqrMagnitude < (holes[best].Place - place).sqrMagnitude) best = i;
            return best;
        }

        // Grows hole i by WidenPer for each threshold of damage, up to Widest.
        static bool Widen(List<KwHullHole> holes, int i, float thresholds) {
            holes[i] = holes[i].Grown(Mathf.Min(Widest, holes[i].Radius + WidenPer * thresholds));
            return true;
        }
    }
}
