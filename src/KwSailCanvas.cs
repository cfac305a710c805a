namespace Broadside
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// The canvas a sail shows, rebuilt as it is furled: the open cloth as a grid, with
    /// the furled part drawn by the drape.
    /// </summary>
    public static class KwSailCanvas
    {
        /// <summary>The open cloth and its furled drape as one mesh.</summary>
        public static Mesh Cloth(KwSailLayout s, float f)
        {
            MeshBuilder b = new(Vector3.zero);
            KwSailCanvas.Lay(b, s, f);
            return b.ToMesh("KW_gen_sail_cloth");
        }

        private static void Lay(MeshBuilder b, KwSailLayout s, float f)
        {
            // shown is the height of cloth left open at furl fraction f; under 1cm, no grid is
            // laid.
            float shown = f * s.Height;
            float gathered = s.Bundle(f);
            if (s.Square)
            {
                if (shown > 0.01f)
                {
                    // The texture's v maps onto the cloth's top share, so the yard sits at 1 and
                    // the foot at 1 - f.
                    KwSailCanvas.Grid(b, s, (u, v) => KwSailCanvas.Square(s, u, v, shown), (u, v) => new Vector2(u, 1f - ((1f - v) * f)));
                }

                KwSailDrape.Square(b, s, f);
                return;
            }

            if (shown > 0.01f)
            {
                KwSailCanvas.Grid(b, s, (u, v) => KwSailCanvas.Along(s, u, v, shown, gathered), (u, v) => KwSailCanvas.AlongUv(s, u, v, f));
            }

            KwSailDrape.Boom(b, s, f);
        }

        private static int Across(KwSailLayout s)
        {
            // One column per 50cm, kept between 10 and 16: 3m gives 10 columns, 10m gives 16.
            return Mathf.Clamp(Mathf.CeilToInt(s.Width / 0.5f), 10, 16);
        }

        private static int Up(KwSailLayout s)
        {
            return Mathf.Clamp(Mathf.CeilToInt(s.Height / 0.5f), 10, 16);
        }

        /// <summary>A square sail's point: its belly easing off toward both edges, slightly narrowed mid-height.</summary>
        private static Vector3 Square(KwSailLayout s, float u, float v, float shown)
        {
            // a: 0 at the yard, 1 at the foot; b: -1 at one edge, 1 at the other
            float a = 1f - v;
            float b = (2f * u) - 1f;
            // The belly rises along a sine over the top 35%, then eases to 0.45 at the foot (a =
            // 1).
            float drape = a < 0.35f
                ? Mathf.Sin((Mathf.PI / 2f) * a / 0.35f)
                : 1f - (0.55f * Mathf.Pow((a - 0.35f) / 0.65f, 2f));
            // The belly falls to 12% at the side edges, where b is ±1.
            float belly = s.BellyAt(shown) * drape * (1f - (0.88f * b * b));
            // The narrowing peaks at 6% mid-height, where a = 0.5.
            float fold = 1f - (0.06f * Mathf.Sin(Mathf.PI * a));
            return new Vector3(belly, b * s.Width / 2f * fold, -a * shown);
        }

        /// <summary>
        /// A fore-and-aft sail's point: out along the boom and up from the bundle,
        /// bellied most in its middle.
        /// </summary>
        private static Vector3 Along(
            KwSailLayout s,
            float u,
            float v,
            float shown,
            float gathered)
        {
            // The bulge is zero at every edge; raising u to the 0.75 power moves its peak toward
            // the mast, to about u = 0.4.
            float plan = Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01(u), 0.75f)) * Mathf.Sin(Mathf.PI * Mathf.Clamp01(v));

            // A lateen narrows toward its head; any other reaches the boom's full width.
            float x = s.Spec.Shape == 1 ? -u * s.Width * (1f - v) : -u * s.Width;

            // A gaff sail's head rises toward its outer end.
            float leech = s.Spec.Shape == 1 ? v * shown : v * shown * KwSailCanvas.Gaff(u);
            return new Vector3(x, s.BellyAt(shown) * 0.8f * plan, gathered + leech);
        }

        /// <summary>The texture point of a fore-and-aft sail's open cloth.</summary>
        private static Vector2 AlongUv(KwSailLayout s, float u, float v, float f)
        {
            if (s.Uv.HasValue)
            {
                return s.Uv.Value.Standing(u, v, f);
            }

            float rowsV = 1f - ((1f - v) * f);
            if (s.Spec.Shape == 2)
            {
                return new Vector2(u, rowsV * KwSailCanvas.Gaff(u));
            }

            // Patterned or worn cloth is stretched across with the furl.
            float stretch = KwSailCanvas.Patterned(s) ? f : 1f;
            // u is scaled by (1 - v) to follow the cloth narrowing toward its head.
            return new Vector2(u * (1f - v) * stretch, rowsV);
        }

        /// <summary>The texture point of the furled cloth.</summary>
        public static Vector2 FlakeUv(KwSailLayout s, float u, float y)
        {
            if (s.Uv.HasValue)
            {
                return s.Uv.Value.Flaked(u, y);
            }

            if (s.Spec.Shape != 2)
            {
                return new Vector2(KwSailCanvas.Patterned(s) ? u * (1f - y) : u, y);
            }

            return new Vector2(u, y * KwSailCanvas.Gaff(u));
        }

        /// <summary>Whether the cloth carries a pattern or is worn.</summary>
        private static bool Patterned(KwSailLayout s)
        {
            return !s.Spec.Pattern.IsPlain || KwSailWear.Worn(s.Spec.Cloth);
        }

        /// <summary>A gaff sail's height share across its width: three quarters at the mast, full at the end.</summary>
        public static float Gaff(float u)
        {
            // u = 0 gives 0.75 at the mast and u = 1 gives 1 at the end.
            return 0.75f + (0.25f * u);
        }

        private static void Grid(
            MeshBuilder b,
            KwSailLayout s,
            Func<float, float, Vector3> at,
            Func<float, float, Vector2> uv)
        {
            int across = KwSailCanvas.Across(s);
            int up = KwSailCanvas.Up(s);
            for (int i = 0; i < across; i++)
            {
                for (int j = 0; j < up; j++)
                {
                    float u0 = (float)i / across;
                    float u1 = (float)(i + 1) / across;
                    float v0 = (float)j / up;
                    float v1 = (float)(j + 1) / up;
                    // Corners are given in order around each quad, with the texture points in the
                    // same order.
                    b.Face(
                        new List<Vector3> { at(u0, v0), at(u1, v0), at(u1, v1), at(u0, v1) },
                        new List<Vector2> { uv(u0, v0), uv(u1, v0), uv(u1, v1), uv(u0, v1) });
                }
            }
        }

        /// <summary>
        /// The cloth's outline: for a fore-and-aft sail its outer edge from the boom's end
        /// upward; for a square sail down one side, along the foot and up the other.
        /// </summary>
        public static List<Vector3> Edge(KwSailLayout s, float f)
        {
            float shown = f * s.Height;
            float gathered = s.Bundle(f);
            List<Vector3> pts = new();
            if (!s.Square)
            {
                pts.Add(new Vector3(-s.Width, 0f, 0f));
                // Up + 1 points take the outer edge from the boom up to the head.
                for (int j = 0; j <= KwSailCanvas.Up(s); j++)
                {
                    pts.Add(KwSailCanvas.Along(s, 1f, (float)j / KwSailCanvas.Up(s), shown, gathered));
                }

                return pts;
            }

            pts.AddRange(KwSailCanvas.Side(s, f, 0f, false));
            pts.AddRange(KwSailDrape.Foot(s, f));
            pts.AddRange(KwSailCanvas.Side(s, f, 1f, true));
            return pts;
        }

        /// <summary>One side's points from the yard down, then the drape's; reversed when rising.</summary>
        private static List<Vector3> Side(KwSailLayout s, float f, float u, bool rising)
        {
            List<Vector3> pts = new();
            float shown = f * s.Height;
            // The loop stops before j = 0; the drape supplies the foot.
            for (int j = KwSailCanvas.Up(s); j >= 1 && shown > 0.01f; j--)
            {
                pts.Add(KwSailCanvas.Square(s, u, (float)j / KwSailCanvas.Up(s), shown));
            }

            pts.AddRange(KwSailDrape.Side(s, f, u));
            if (rising)
            {
                // Reversed so the outline climbs back up the far side after crossing the foot.
                pts.Reverse();
            }

            return pts;
        }

        /// <summary>The two ends of the foot.</summary>
        public static Vector3[] Corners(KwSailLayout s, float f)
        {
            // First and last points of the drape's foot.
            List<Vector3> all = KwSailDrape.Foot(s, f);
            return new[] { all[0], all[all.Count - 1] };
        }

        /// <summary>The clews as a drawn ship's rigging finds them: the corners with no fill.</summary>
        public static Vector3[] Clews(KwSailLayout s, float f)
        {
            float stoop = s.Fill;
            // Fill is zeroed only for this call and then put back, so the layout keeps its own
            // fill.
            s.Fill = 0f;
            Vector3[] clews = KwSailCanvas.Corners(s, f);
            s.Fill = stoop;
            return clews;
        }

        /// <summary>The head at the mast and the inner top at the boom's end, over the bundle and open cloth.</summary>
        public static (Vector3 Head, Vector3 Inner) Top(KwSailLayout s, float f)
        {
            float shown = f * s.Height;
            float gathered = s.Bundle(f);
            // A gaff sail's head at the mast stands at three quarters of the open height, matching
            // Gaff(0).
            float head = s.Spec.Shape == 2 ? gathered + (shown * KwSailCanvas.Gaff(0f)) : gathered + shown;
            return (new Vector3(0f, 0f, head), new Vector3(-s.Width, 0f, gathered + shown));
        }
    }
}
