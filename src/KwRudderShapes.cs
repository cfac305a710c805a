/*
 * Builds rudder blade and fitting meshes into MeshBuilders, in kit coordinates where z is up and
 * the stock's axis runs along z at x = y = 0. Board and EdgeStrip slice the blade at heights from
 * Cuts, so the trailing edge, taken from the kit's AftAt, bends at the same heights as the tier's
 * outline. The other methods add boxes and logs for the stock, collars, gudgeons, plates and
 * studs. The class holds no state except two read-only values.
 */
using UnityEngine;

namespace Broadside
{
    // Shared shapes for rudder blades and their fittings.
    public static class KwRudderShapes
    {
        public static readonly Vector3 Up = new Vector3(0f, 0f, 1f);
        private static readonly float[] Sides = { 1f, -1f };

        /// <summary>
        /// The first four corners are the face at z0 and the last four the face at z1, each running
        /// aft to fore and from -half to +half across the blade.
        /// </summary>
        public static void Strip(MeshBuilder b, float fore0, float fore1, float aft0, float aft1, float z0, float z1, float half)
        {
            Solid.Hexa(b, new[]
            {
                new Vector3(aft0, -half, z0), new Vector3(fore0, -half, z0), new Vector3(fore0, half, z0), new Vector3(aft0, half, z0),
                new Vector3(aft1, -half, z1), new Vector3(fore1, -half, z1), new Vector3(fore1, half, z1), new Vector3(aft1, half, z1),
            });
        }

        // The blade between two depths, in strips cut at each outline station,
        // so the trailing edge follows the outline.
        public static void Board(MeshBuilder b, KwRudderKit k, float z0, float z1, float fore, float half)
        {
            System.Collections.Generic.List<float> cuts = Cuts(k, z0, z1);
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                // AftAt is negated so the trailing edge lies toward negative x, while the leading
                // edge stays at fore for every strip.
                Strip(b, fore, fore, -k.AftAt(cuts[i]), -k.AftAt(cuts[i + 1]), cuts[i], cuts[i + 1], half);
            }
        }

        // A strip of the given width, set in from the blade's trailing outline.
        public static void EdgeStrip(MeshBuilder b, KwRudderKit k, float z0, float z1, float inset, float width, float half)
        {
            System.Collections.Generic.List<float> cuts = Cuts(k, z0, z1);
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                // For example, with AftAt 0.5, inset 0.05 and width 0.03, the strip spans x from
                // -0.45 to -0.42.
                float a0 = inset - k.AftAt(cuts[i]);
                float a1 = inset - k.AftAt(cuts[i + 1]);
                Strip(b, a0 + width, a1 + width, a0, a1, cuts[i], cuts[i + 1], half);
            }
        }

        // A block across the blade's foot.
        public static void FootBinding(MeshBuilder b, KwRudderKit k, float below, float above, float half)
        {
            // The extra 0.01 lets the block stand just past the trailing edge at the foot.
            Solid.Box(b, new Vector3(-k.AftAt(k.Foot) - 0.01f, -half, k.Foot - below),
                new Vector3(k.Fore, half, k.Foot + above));
        }

        /// <summary>
        /// One plate lies on each face of the blade, t thick. Min and Max let x0 and x1 be given in
        /// either order.
        /// </summary>
        public static void Plates(MeshBuilder b, float x0, float x1, float z0, float z1, float half, float t)
        {
            Solid.Box(b, new Vector3(Mathf.Min(x0, x1), half, z0), new Vector3(Mathf.Max(x0, x1), half + t, z1));
            Solid.Box(b, new Vector3(Mathf.Min(x0, x1), -half - t, z0), new Vector3(Mathf.Max(x0, x1), -half, z1));
        }

        public static void Studs(MeshBuilder b, float x, float z, float y, float r)
        {
            foreach (float s in Sides)
            {
                // Each stud leaves the face at y on its side and runs outward by 0.6 times its
                // radius.
                Solid.Log(b, new Vector3(x, s * y, z), new Vector3(x, s * (y + 0.6f * r), z), r, 6);
            }
        }

        // The rudder stock, from its foot up past the head and the yoke, and
        // for a geared lay up past the gear train's hub.
        public static void Stock(MeshBuilder b, KwRudderKit k, float rise, int sides)
        {
            // For example, with HeadBase 1.0 and rise 0.1 the head term is 1.08; with YokeZ 1.1
            // and T 1 the yoke term is 1.18, so the stock stops at 1.18.
            float top = Mathf.Max(k.HeadBase - 0.02f + rise, k.YokeZ + 0.08f * k.T);
            if (k.Lay.Geared)
            {
                top = Mathf.Max(top, KwGearTrain.HubTop(k.Lay) + 0.02f);
            }
            Solid.Log(b, new Vector3(0f, 0f, k.StockFoot), new Vector3(0f, 0f, top), k.Stock, sides);
        }

        // A collar round the stock.
        public static void Collar(MeshBuilder b, KwRudderKit k, float z, float h, float r, int sides = 10)
        {
            Solid.Log(b, new Vector3(0f, 0f, z), new Vector3(0f, 0f, z + h), k.Stock + r, sides);
        }

        public static void PostBand(MeshBuilder b, KwRudderFit fit, float z, float h, float t)
        {
            // The band runs from x = 0 to the post's depth plus t, and reaches t past the post's
            // half width on each side.
            Solid.Box(b, new Vector3(0f, -(fit.PostHalf + t), z), new Vector3(fit.PostDepth + t, fit.PostHalf + t, z + h));
        }

        public static void Knuckle(MeshBuilder b, KwRudderKit k, float z, float h, float r, int sides = 10)
        {
            Vector3 p = k.Pivot;
            Solid.Log(b, p + new Vector3(0f, 0f, z), p + new Vector3(0f, 0f, z + h), k.Stock + r, sides);
            float bar = 0.6f * k.Stock;
            // The box runs from the pivot's x to x = 0, 0.6 of the stock radius to each side,
            // joining the knuckle to the rest of the fitting.
            Solid.Box(b, new Vector3(p.x, -bar, z), new Vector3(0f, bar, z + h));
        }

        public static void Gudgeon(MeshBuilder b, KwRudderKit k, float z, float h, float t, int sides = 10)
        {
            // t serves both as the band's thickness and as the knuckle's added radius, so the two
            // parts share a height and a wall.
            PostBand(b, k.Fit, z, h, t);
            Knuckle(b, k, z, h, t, sides);
        }

        // A beam between two points, tapering from one square section to another.
        public static void Beam(MeshBuilder b, Vector3 a, Vector3 c, float h0, float h1)
        {
            // Both square sections lie in the y-z plane, so the taper follows the beam only when
            // it runs along x.
            Solid.Hexa(b, new[]
            {
                a + new Vector3(0f, -h0, -h0), a + new Vector3(0f, h0, -h0), a + new Vector3(0f, h0, h0), a + new Vector3(0f, -h0, h0),
                c + new Vector3(0f, -h1, -h1), c + new Vector3(0f, h1, -h1), c + new Vector3(0f, h1, h1), c + new Vector3(0f, -h1, h1),
            });
        }

        // A round sleeve along a beam, starting at a distance from its first point.
        public static void Sleeve(MeshBuilder b, Vector3 a, Vector3 c, float at, float length, float r, int sides = 8)
        {
            Vector3 dir = (c - a).normalized;
            Solid.Log(b, a + dir * at, a + dir * (at + length), r, sides);
        }

        private static System.Collections.Generic.List<float> Cuts(KwRudderKit k, float z0, float z1)
        {
            var cuts = new System.Collections.Generic.List<float> { z0 };
            foreach (Vector2 p in k.Tier.Edge)
            {
                // Z maps a station's outline height onto kit height between the span's foot and
                // tip.
                float z = k.Span.Z(p.x);
                // The 0.001 margin skips stations at or next to z0 or z1, so no strip comes out
                // paper thin.
                if (z > z0 + 0.001f && z < z1 - 0.001f)
                {
                    cuts.Add(z);
                }
            }
            cuts.Add(z1);
            return cuts;
        }
    }
}
