using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
    // ===== rim between hole and attachment point =========================
    // One probe sample every Step metres along the outline. Between two
    // neighbouring solid samples a quad is laid on both sides, running from
    // just under the inner surface to just above the outer one, with the
    // texture coordinates found where the probe met the surface. Short
    // corners of the outline get a splinter.
    public static class KwHoleRim {
        /// <summary>
        /// Example: a 0.1m outline edge gets ceil(0.1 / 0.035) = 3 samples.
        /// </summary>
        private const float Step = 0.035f;

        // How far the rim face rises above the outer surface.
        private const float Lip = 0.006f;

        // How far the rim face reaches below the inner surface.
        private const float Foot = 0.002f;

        public static void Add(KwHoleMesh mesh, KwHoleMesh cut, KwHoleShape hole, List<(int, int)> touched) {
            // With no touched triangles there is nothing to probe and no sub-mesh to write into.
            if (touched.Count == 0) return;
            var probe = new KwRimProbe(mesh, hole, touched);
            var samples = Samples(hole, probe);
            // All rim and splinter faces go into the sub-mesh of the first touched triangle.
            var into = cut.Subs[touched[0].Item1];
            // The modulo closes the loop, so the last sample bands back to the first.
            for (var i = 0; i < samples.Count; i++) Band(cut, into, hole, samples[i], samples[(i + 1) % samples.Count]);
            // Find returns a default sample when no sample carries that corner; its Solid is
            // false, so Add draws nothing.
            foreach (var corner in hole.Splinters) KwHoleSplinter.Add(cut, into, hole, samples.Find(s => s.Corner == corner));
        }

        private static List<KwRimSample> Samples(KwHoleShape hole, KwRimProbe probe) {
            var samples = new List<KwRimSample>();
            var outline = hole.Outline;
            for (var i = 0; i < outline.Count; i++) {
                var a = outline[i]; var b = outline[(i + 1) % outline.Count];
                // At least one sample per edge, so a zero-length edge still records its corner.
                var steps = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / Step));
                for (var k = 0; k < steps; k++)
                    samples.Add(probe.At(Vector2.Lerp(a, b, (float)k / steps), k == 0 ? i : -1));
            }
            return samples;
        }

        private static void Band(KwHoleMesh cut, List<int> into, KwHoleShape hole, KwRimSample s0, KwRimSample s1) {
            // A band only spans two solid samples, so gaps over open hull leave no face.
            if (!s0.Solid || !s1.Solid) return;
            var span = s1.At - s0.At;
            // The horizontal perpendicular of the span, laid back on the hole's frame.
            var side = (hole.Along * -span.y + hole.Up * span.x).normalized;
            var corners = new[] { hole.Point(s0.At, s0.Outer + Lip), hole.Point(s0.At, s0.Inner - Foot),
                hole.Point(s1.At, s1.Inner - Foot), hole.Point(s1.At, s1.Outer + Lip) };
            // The inner edge reads the texture a few thousandths off the outer one, so the band
            // shows a narrow strip rather than a single texel.
            var uvs = new[] { s0.Uv, s0.Uv + new Vector2(4, 4) * 0.001f,
                s1.Uv + new Vector2(4, 4) * 0.001f, s1.Uv };
            Polygon(cut, into, corners, uvs, side);
            // Drawn for both sides, since the rim is seen from either side of the hole.
            Polygon(cut, into, corners, uvs, -side);
        }

        public static void Polygon(KwHoleMesh cut, List<int> into, Vector3[] corners, Vector2[] uvs, Vector3 facing) {
            // When the winding faces away from facing, the corners are added in reverse so the
            // triangles face the given way.
            var flips = Vector3.Dot(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]), facing) < 0;
            // tangent along the first edge, bitangent sign 1, so a normal map
            // lights the face itself
            var along = (corners[1] - corners[0]).normalized;
            var tangent = new Vector4(along.x, along.y, along.z, 1);
            var at = cut.Count;
            for (var c = 0; c < corners.Length; c++) {
                var k = flips ? corners.Length - 1 - c : c;
                cut.Add(new KwHoleVertex(corners[k], facing, tangent, uvs[k], Color.white));
            }
            // A fan from the first vertex: n corners give n - 2 triangles.
            for (var c2 = 1; c2 + 1 < corners.Length; c2++) {
                into.Add(at);
                into.Add(at + c2);
                into.Add(at + c2 + 1);
            }
        }
    }

    // One probe point along the outline.
    public readonly struct KwRimSample {
        public KwRimSample(Vector2 at, int corner, float outer, float inner, Vector2 uv, bool found) { At = at; Corner = corner; Outer = outer; Inner = inner; Uv = uv; Found = found; }
        public Vector2 At { get; }
        public int Corner { get; }   // the outline corner this point leaves from, -1 between
        public float Outer { get; }  // highest surface depth, metres along the hole's normal
        public float Inner { get; }  // lowest surface depth found
        public Vector2 Uv { get; }   // texture coordinates on the highest surface
        public bool Found { get; }   // any surface under the point at all
        /// <summary>
        /// Under 4mm between the highest and lowest surface counts as no plank.
        /// </summary>
        public bool Solid => Found && Outer - Inner >= 0.004f;
    }

    // The mesh triangles the hole touches, flattened onto the hole's plane
    // with their depths along its normal and their texture coordinates, so
    // each outline point can be probed for the surfaces under it.
    public sealed class KwRimProbe {
        // One triangle: flattened corners, their depths and their uvs. Uvs
        // are zero when the mesh carries none.
        private readonly List<(Vector2 A, Vector2 B, Vector2 C, Vector3 Depth, Vector2 UvA, Vector2 UvB, Vector2 UvC)> flat = new List<(Vector2, Vector2, Vector2, Vector3, Vector2, Vector2, Vector2)>();

        public KwRimProbe(KwHoleMesh mesh, KwHoleShape hole, List<(int, int)> touched) {
            var mapped = mesh.Uvs.Count == mesh.Count;
            foreach (var (sub, i) in touched) {
                var t = mesh.Subs[sub];
                var a = t[i]; var b = t[i + 1]; var c = t[i + 2];
                var p = hole.Flat(mesh.Points[a]);
                var q = hole.Flat(mesh.Points[b]);
                var r = hole.Flat(mesh.Points[c]);
                // Triangles seen edge-on from the hole's plane have no area and would divide by
                // zero in Weights.
                if (Mathf.Abs((q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x)) < 1e-9f) continue;
                var depth = new Vector3(hole.Depth(mesh.Points[a]), hole.Depth(mesh.Points[b]), hole.Depth(mesh.Points[c]));
                flat.Add((p, q, r, depth, mapped ? mesh.Uvs[a] : Vector2.zero, mapped ? mesh.Uvs[b] : Vector2.zero, mapped ? mesh.Uvs[c] : Vector2.zero));
            }
        }

        // The highest and lowest surface under p, counting only depths
        // between 0.18m inside and 0.11m outside the hole's plane; the uv
        // comes from the highest. corner is the outline corner p leaves
        // from, -1 between corners.
        public KwRimSample At(Vector2 p, int corner) {
            var high = float.MinValue; var low = float.MaxValue; var uv = Vector2.zero;
            var found = false;
            foreach (var t in flat) {
                if (!Weights(p, t.A, t.B, t.C, out var w)) continue;
                var depth = Vector3.Dot(w, t.Depth);
                // Surfaces outside this band, such as far-side hull, are ignored.
                if (depth > 0.11f || depth < -0.18f) continue;
                if (depth > high) { high = depth; uv = w.x * t.UvA + w.y * t.UvB + w.z * t.UvC; }
                low = Mathf.Min(low, depth);
                found = true;
            }
            return new KwRimSample(p, corner, high, low, uv, found);
        }

        private static bool Weights(Vector2 p, Vector2 a, Vector2 b, Vector2 c, out Vector3 w) {
            var d = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
            float wa = ((b.y - c.y) * (p.x - c.x) + (c.x - b.x) * (p.y - c.y)) / d;
            float wb = ((c.y - a.y) * (p.x - c.x) + (a.x - c.x) * (p.y - c.y)) / d;
            w = new Vector3(wa, wb, 1 - wa - wb);
            // The small tolerance keeps points on shared edges from falling between triangles.
            return w.x >= -1e-4f && w.y >= -1e-4f && w.z >= -1e-4f;
        }
    }
}
