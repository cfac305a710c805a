using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The mask's loft path: every ring of the hull, and between them interpolated sections
    /// every half metre, each holding the inset outline it is cut from.
    public readonly struct KwMaskSection
    {
        public KwMaskSection(
            float z,
            float at,
            int a,
            int b,
            float t,
            Vector2[] inner)
        {
            Z = z;
            At = at;
            A = a;
            B = b;
            T = t;
            Inner = inner;
        }

        /// <summary>
        /// This is clamped between the first and last ring's z, each moved the inset inward, so the
        /// loft's end caps sit inside the hull.
        /// </summary>
        public float Z { get; }            // the plane the section lies in, kept the inset away from the ends
        public float At { get; }           // its true place along the hull
        /// <summary>
        /// A, B and T give the two rings this section blends and the blend weight. For a ring
        /// itself A equals B and T is 0.
        /// </summary>
        public int A { get; }
        public int B { get; }
        public float T { get; }
        public Vector2[] Inner { get; }
    }

    public static class KwMaskSections
    {
        public const float Spacing = 0.5f;

        public static List<KwMaskSection> Of(
            List<(float Z, Vector2[] Shape)> rings)
        {
            // Inner may be null for a ring with too little left. Those rings still get a section
            // and are skipped only in Between.
            List<Vector2[]> inner = rings.ConvertAll(r => KwMaskShape.Inner(r.Shape));
            List<KwMaskSection> sections = new List<KwMaskSection>();
            if (rings.Count == 0) return sections;
            // For a single ring, first can exceed last, and Mathf.Clamp then returns last.
            float first = rings[0].Z + KwMaskShape.Inset, last = rings[rings.Count - 1].Z - KwMaskShape.Inset;
            for (int r = 0; r < rings.Count; r++)
            {
                sections.Add(new KwMaskSection(Mathf.Clamp(rings[r].Z, first, last), rings[r].Z, r, r, 0f, inner[r]));
                if (r + 1 < rings.Count) Between(rings, inner, r, first, last, sections);
            }
            return sections;
        }

        /// The waterline's line on one section, blended from the two rings it lies between, in the section's own plane.
        public static bool Line(KwMaskSection s, Vector2[] normals, float[] levels, bool[] found, out Vector2 n, out float d)
        {
            n = Vector2.up; d = 0f;
            // The line is blended only when both rings have a waterline, which the found array
            // marks.
            if (s.A >= found.Length || s.B >= found.Length || !found[s.A] || !found[s.B]) return false;
            n = Vector2.Lerp(normals[s.A], normals[s.B], s.T).normalized;
            d = Mathf.Lerp(levels[s.A], levels[s.B], s.T);
            return true;
        }

        private static void Between(
            List<(float Z, Vector2[] Shape)> rings,
            List<Vector2[]> inner,
            int r,
            float first,
            float last,
            List<KwMaskSection> into)
        {
            float a = rings[r].Z, b = rings[r + 1].Z;
            // For example, a 1.3 gap gives three steps, so two sections are added at a third and
            // two thirds. Gaps of 0.5 or less add none.
            int steps = Mathf.CeilToInt((b - a) / Spacing);
            if (steps < 2 || inner[r] == null || inner[r + 1] == null) return;
            Vector2[] even0 = Even(inner[r]), even1 = Even(inner[r + 1]);
            for (int i = 1; i < steps; i++)
            {
                float t = i / (float)steps, at = Mathf.Lerp(a, b, t);
                Vector2[] mix = new Vector2[KwMaskShape.Round];
                for (int k = 0; k < mix.Length; k++)
                    mix[k] = Vector2.Lerp(even0[k], even1[k], t);
                into.Add(new KwMaskSection(Mathf.Clamp(at, first, last), at, r, r + 1, t, mix));
            }
        }

        // Points set at the same even arc spacing on every ring (KwMaskShape.Resample), so the sections in between fall together instead of bowing out.
        private static Vector2[] Even(Vector2[] outline)
        {
            Vector2[] run = new Vector2[KwMaskShape.Round];
            KwMaskShape.Resample(new List<Vector2>(outline), run);
            return run;
        }
    }
}
