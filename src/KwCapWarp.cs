using UnityEngine;

namespace Broadside
{
    // Bends and scales a head model onto a cap's size, lean and facing,
    // carrying the normals and tangents along through the warp's Jacobian.
    public sealed class KwCapWarp
    {
        readonly float footX;
        readonly float footZ;
        readonly float size;
        readonly KwCapBend bend;
        readonly bool inboard;

        public KwCapWarp(KwCapSpec spec, KwCapHead head)
        {
            size = spec.Size;
            // The warp's reference foot is 0.4 by 0.3, the placeholder size, so a head at that
            // size keeps its foot unscaled.
            footX = spec.Width / 0.4f;
            footZ = spec.Depth / 0.3f;
            inboard = spec.Inboard;
            bend = new KwCapBend(0.136f, head.Start, spec.Lean, spec.Length, head.Middle);
        }

        // The warp, applied vertex by vertex.
        public (Vector3[] points, Vector3[] normals, Vector4[] tangents) Apply(KwCapHead head)
        {
            int n = head.Vertices.Length;
            Vector3[] points = new Vector3[n], normals = new Vector3[n];
            // Tangents are carried only when the head has one for each vertex; otherwise none are
            // written.
            Vector4[] tangents = new Vector4[head.Tangents.Length == n ? n : 0];
            for (int i = 0; i < n; i++)
            {
                KwCapJet jet = At(head.Vertices[i]);
                points[i] = jet.Point;
                // A vertex without a normal gets straight up.
                normals[i] = i < head.Normals.Length ? jet.Normal(head.Normals[i]) : Vector3.up;
                if (tangents.Length > 0) tangents[i] = jet.Tangent(head.Tangents[i]);
            }
            return (points, normals, tangents);
        }

        public KwCapJet At(Vector3 p)
        {
            // The bend comes before the scale, and the scale eases by the unbent height, p.y.
            KwCapJet jet = Scaled(Bent(p), p.y);
            return inboard ? jet.Turned() : jet;
        }

        // The bend of (y, z), with its derivatives.
        KwCapJet Bent(Vector3 p)
        {
            Vector2 point = bend.At(p.y, p.z, out Vector2 d, out Vector2 w);
            return new KwCapJet(new Vector3(p.x, point.x, point.y), Vector3.right, new Vector3(0, d.x, d.y), new Vector3(0, w.x, w.y));
        }

        // Scales the foot to the post's width and depth, easing into the
        // cap's size over the first 13.6 cm of height.
        KwCapJet Scaled(KwCapJet jet, float from)
        {
            const float Top = 0.136f;
            float t = Mathf.Clamp01(from / Top);
            // The slope of t over height; it is zero outside the easing band, where t is constant.
            float f = from > 0 && from < Top ? 1 / Top : 0;

            Vector3 span = new Vector3(Mathf.Lerp(footX, size, t), size, Mathf.Lerp(footZ, size, t));
            // The product rule: the span's x and z change with height in the band, and that adds
            // to the y column.
            Vector3 pad = new Vector3((size - footX) * f * jet.Point.x, 0, (size - footZ) * f * jet.Point.z);
            return new KwCapJet(
                Vector3.Scale(jet.Point, span),
                Vector3.Scale(jet.Dx, span),
                Vector3.Scale(jet.Dy, span) + pad,
                Vector3.Scale(jet.Dz, span)
            );
        }
    }

    // A point of the warped surface, and the columns of the warp's Jacobian
    // there (what carries each vertex's tangent and normal along).
    public readonly struct KwCapJet
    {
        public KwCapJet(Vector3 point, Vector3 dx, Vector3 dy, Vector3 dz)
        {
            Point = point;
            this.Dx = dx;
            this.Dy = dy;
            this.Dz = dz;
        }

        // An unwarped point.
        public static KwCapJet Plain(Vector3 p)
        {
            return new KwCapJet(p, Vector3.right, Vector3.up, Vector3.forward);
        }

        public Vector3 Point { get; }
        public Vector3 Dx { get; }      // (dx, dy, dz) / dx
        public Vector3 Dy { get; }      // (dx, dy, dz) / dy
        public Vector3 Dz { get; }      // (dx, dy, dz) / dz

        public KwCapJet Turned()
        {
            // Half a turn about the vertical axis: each column's x and z
            // negated, its y kept.
            Vector3 half(Vector3 v) { return new Vector3(-v.x, v.y, -v.z); }
            return new KwCapJet(half(Point), half(Dx), half(Dy), half(Dz));
        }

        public Vector3 Normal(Vector3 n)
            { return (n.x * Vector3.Cross(Dy, Dz) + n.y * Vector3.Cross(Dz, Dx) + n.z * Vector3.Cross(Dx, Dy)).normalized; }
        public Vector4 Tangent(Vector4 t)
        {
            Vector3 v = (t.x * Dx + t.y * Dy + t.z * Dz).normalized;
            // w, the bitangent sign, is kept.
            return new Vector4(v.x, v.y, v.z, t.w);
        }
    }
}
